/*
 * Handles mailbox actions for a user's stored email account: replying, forwarding, saving drafts,
 * listing folders, scheduling sends and moving a message between folders. Most public methods load
 * the Email record by id from _context, check it with CanAccessEmail, then pick a provider path by
 * looking for provider names inside the IMAPServer host string. Provider-specific work goes to
 * helper methods of this partial class, and the outcome becomes a ResponseType with a status code
 * and message. The ResponseType methods catch failures and report them as status 500, while
 * SendScheduledEmail rethrows. Scheduled sends are kept alive by the shared static ScheduledTimers
 * set.
 */
using obnora.Configurations;
using obnora.Utils.ResponseTypes;
using obnora.DTO.Mails;
using obnora.Utils.Helper;
using obnora.Utils.TokenClaims;
using MailKit.Net.Imap;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using obnora.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Threading;
using MailKit;
using Task = System.Threading.Tasks.Task;

    public partial class EmailService
    {
        /// <summary>
        /// Returns 200 only when the provider helper hands back a non-empty list. The list content
        /// is only logged and is not returned to the caller.
        /// </summary>
        public async Task<ResponseType> ReplyToEmail(ReplyDto replyDto)
        {
            var response = new ResponseType();
            try
            {
                var id = _jwtToken.ExtractUserId();

               
                var email = await _context.Emails
                    .FirstOrDefaultAsync(e => e.Id == replyDto.EmailId);

                
                // A missing record and a failed access check are reported the same way. The
                // exception is caught below and becomes a 500 with this same text, so the caller
                // sees no difference between the two cases.
                if (email == null || !await CanAccessEmail(email.Id))
                {
                    _logger.LogError("No email configurations found for the user.");
                    throw new InvalidOperationException("No email configurations found for the user");
                }

                var userEmails = new List<SendEmailsDto>();

                // The provider is chosen by a substring test on the lowercased host, e.g.
                // "imap.gmail.com" takes the Gmail branch and "outlook.office365.com" the Outlook
                // one. The checks are not exclusive: a host containing both words would run both
                // helpers and keep the Outlook result.
                if (email.IMAPServer.ToLower().Contains("gmail"))
                {
                    var user = await ReplyGmailEmail(replyDto);
                    userEmails = user;
                    _logger.LogInformation("User emails reply: {UserEmails}", userEmails);
                }

                if (email.IMAPServer.ToLower().Contains("outlook") || email.IMAPServer.ToLower().Contains("hotmail"))
                {
                    var user = await ReplyOutLookEmail(email, replyDto);
                    userEmails = user;
                    _logger.LogInformation("User emails reply: {UserEmails}", userEmails);
                }

                // A host matching neither provider, such as "imap.example.com", leaves the list
                // empty and ends here with 500, as does a helper that returns no entries.
                if (!userEmails.Any())
                {
                    _logger.LogError("Configuration Error. Please check your mail configurations and try again");
                    response.StatusCode = 500;
                    response.Message = "Configuration Error. Please check your mail configurations and try again";
                    return response;
                }


                response.StatusCode = 200;
                response.Message = "Email reply successfully.";

                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while sending email");

                response.StatusCode = 500;
                // The inner exception's message is preferred when present, so a wrapped error
                // reports its underlying cause.
                response.Message = e.InnerException?.Message ?? e.Message;

                return response;
            }
        }

        /// <summary>
        /// Same flow as ReplyToEmail using the forward helpers. The Outlook helper also receives
        /// the loaded Email record, while the Gmail one only gets the DTO.
        /// </summary>
        public async Task<ResponseType> ForwardEmail(ForwardDto forwardDto)
        {
            var response = new ResponseType();
            try
            {
                var id = _jwtToken.ExtractUserId();


                var email = await _context.Emails
                    .FirstOrDefaultAsync(e => e.Id == forwardDto.EmailId);


                if (email == null || !await CanAccessEmail(email.Id))
                {
                    _logger.LogError("No email configurations found for the user.");
                    throw new InvalidOperationException("No email configurations found for the user");
                }

                var userEmails = new List<SendEmailsDto>();

                if (email.IMAPServer.ToLower().Contains("gmail"))
                {
                    var user = await ForwardGmailEmail(forwardDto);
                    userEmails = user;
                    _logger.LogInformation("User emails forward: {UserEmails}", userEmails);
                }
                if (email.IMAPServer.ToLower().Contains("outlook") || email.IMAPServer.ToLower().Contains("hotmail"))
                {
                    var user = await ForwardOutlookEmail(email, forwardDto);
                    userEmails = user;
                    _logger.LogInformation("User emails forward: {UserEmails}", userEmails);
                }

                if (!userEmails.Any())
                {
                    _logger.LogError("Configuration Error. Please check your mail configurations and try again");
                    response.StatusCode = 500;
                    response.Message = "Configuration Error. Please check your mail configurations and try again";
                    return response;
                }


                response.StatusCode = 200;
                response.Message = "Email forward successfully.";

                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while sending email");

                response.StatusCode = 500;
                response.Message = e.InnerException?.Message ?? e.Message;

                return response;
            }
        }

        public async Task<ResponseType> SaveEmailAsDraft(SendEmails sendEmails)
        {
            var response = new ResponseType();
            try
            {
                var id = _jwtToken.ExtractUserId();

                var email = await _context.Emails
                    .FirstOrDefaultAsync(e => e.Id == sendEmails.EmailId);

                if (email == null || !await CanAccessEmail(email.Id))
                {
                    _logger.LogError("No email configurations found for the user.");
                    throw new InvalidOperationException("No email configurations found for the user");
                }

                var userEmails = new List<SendEmailsDto>();

                // Gmail, Outlook and Hotmail hosts all go through DraftGmailEmails. Any other host
                // skips the helper and falls into the empty-list 500 below.
                if (email.IMAPServer.ToLower().Contains("gmail") || email.IMAPServer.ToLower().Contains("outlook") || email.IMAPServer.ToLower().Contains("hotmail"))
                {
                    var user = await DraftGmailEmails(sendEmails);
                    userEmails = user;
                    _logger.LogInformation("User emails draft: {UserEmails}", userEmails);
                }
                if (!userEmails.Any())
                {
                    _logger.LogError("Configuration Error. Please check your mail configurations and try again");
                    response.StatusCode = 500;
                    response.Message = "Configuration Error. Please check your mail configurations and try again";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Email draft successfully.";

                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred while sending email");

                response.StatusCode = 500;
                response.Message = e.InnerException?.Message ?? e.Message;

                return response;
            }
        }

        public async Task<ResponseType> GetAllFolders(Guid EmailId)
        {
            var response = new ResponseType();
            try
            {

                // Access is checked before any connection is opened. No Email row is loaded here,
                // so the connection comes from the helper keyed by EmailId.
                if (!await CanAccessEmail(EmailId)) throw new InvalidOperationException("No email configurations found for the user.");
                using (var client = await _emailClientHelper.ConnectAndAuthenticateAsync(EmailId)) {

                    // Gmail folder paths listed in the order they should lead the result.
                    var defaultFolders = new List<string>
                    {
                        "INBOX",
                        "[Gmail]/Drafts",
                        "[Gmail]/Sent Mail",
                        "[Gmail]/Trash",
                        "[Gmail]/Spam",
                        "[Gmail]/All Mail"
                    };


                    // Lists folders in the first personal namespace only. If the server reports no
                    // namespace, the index throws and the catch returns 500.
                    var folders = client.GetFolders(client.PersonalNamespaces[0]);

                    var folderNames = folders.Select(folder => folder.FullName).ToList();


                    // Disconnects once the names have been copied into a list, so the ordering
                    // below does not need the server. The using block still disposes the client.
                    await client.DisconnectAsync(true);

                    if (!folderNames.Any())
                    {
                        response.StatusCode = 400;
                        response.Message = "No folder found!";
                        return response;
                    }

                    // Names found in defaultFolders sort by their position there, and every other
                    // name gets int.MaxValue and then sorts by name. For example INBOX, Work,
                    // [Gmail]/Trash, Archive comes out as INBOX, [Gmail]/Trash, Archive, Work. The
                    // match is exact and case-sensitive, so names like Outlook's "Sent" sort by
                    // name only.
                    var orderedFolders = folderNames
                        .OrderBy(name => defaultFolders.Contains(name) ? defaultFolders.IndexOf(name) : int.MaxValue)
                        .ThenBy(name => name)
                        .ToList();

                    response.StatusCode = 200;
                    response.Message = "Mail folders fetched successfully!";
                    response.Data = orderedFolders;
                    return response;
                }
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                response.Message = e.InnerException?.Message ?? e.Message;

                return response;
            }
        }


        /// <summary>
        /// Process-wide set holding the timers created by SendEmailsLater, guarded by locking the
        /// set itself. Pending sends exist only in this process's memory.
        /// </summary>
        private static readonly HashSet<Timer> ScheduledTimers = new();

        public async Task<ResponseType> SendEmailsLater(SendEmailsLater sendEmailsLater)
        {
            var response = new ResponseType();
            try
            {
                var id = _jwtToken.ExtractUserId();

                var email = await _context.Emails
                    .FirstOrDefaultAsync(e => e.Id == sendEmailsLater.EmailId);

                if (email == null || !await CanAccessEmail(email.Id))
                {
                    throw new InvalidOperationException("No email configurations found for the user");
                }

                // Seconds are fixed at 0, and the value is treated as local time against
                // DateTime.Now. Example: at 14:30:20 with Time 14:45 on today's Date, the delay is
                // 14 minutes 40 seconds. Time 14:30 on today's Date gives a negative delay and is
                // rejected.
                var sendAt = new DateTime(sendEmailsLater.Date.Year, sendEmailsLater.Date.Month, sendEmailsLater.Date.Day, sendEmailsLater.Time.Hour, sendEmailsLater.Time.Minute, 0);
                var delay = sendAt - DateTime.Now;

                if (delay <= TimeSpan.Zero)
                {
                    throw new ArgumentException("Scheduled time must be in the future.");
                }

                var userEmails = new List<SendEmailsLaterDto>();


                // Period InfiniteTimeSpan makes the timer fire once after delay. The async
                // callback runs on a thread-pool thread, so its errors never reach the caller and
                // are only logged. The request returns 200 as soon as the timer is set, before
                // anything is sent. A delay beyond the Timer limit of about 49.7 days throws here
                // and is returned as 500.
                var timer = new Timer(async _ =>
                {
                    try
                    {
                        // Uses the email entity captured from this request, so changes made to the
                        // stored record after scheduling are not seen.
                        if (email.IMAPServer.ToLower().Contains("gmail"))
                        {
                            var users = await SendGmailEmailsLater(email, sendEmailsLater);
                            userEmails = users;
                        }
                        if (email.IMAPServer.ToLower().Contains("outlook") || email.IMAPServer.ToLower().Contains("hotmail"))
                        {
                            var users = await SendOutlookEmailsLater(email, sendEmailsLater);
                            userEmails = users;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "An error occurred while sending scheduled email");
                    }

                }, null, delay, Timeout.InfiniteTimeSpan);
                lock (ScheduledTimers) ScheduledTimers.Add(timer); // keeps the timer alive (and so the mail) until it is due


                response.StatusCode = 200;
                response.Message = "Email scheduled successfully.";
                // Echoes the requested Date and Time, not the computed sendAt.
                response.Data = new { Date = sendEmailsLater.Date, Time = sendEmailsLater.Time};

                return response;
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                response.Message = e.InnerException?.Message ?? e.Message;

                return response;
            }
        }


        /// <summary>
        /// Sends at once without a timer, using the same provider choice as SendEmailsLater. It
        /// logs and rethrows, so the caller must handle failures. The Gmail branch returns early,
        /// so a host matching both names goes to Gmail only. A host matching neither does nothing
        /// and completes normally.
        /// </summary>
        public async Task SendScheduledEmail(Email email, SendEmailsLater sendEmailsLater)
        {
            try
            {
                if (email.IMAPServer.ToLower().Contains("gmail"))
                {
                    await SendGmailEmailsLater(email, sendEmailsLater);
                    return;
                }
                if (email.IMAPServer.ToLower().Contains("outlook") || email.IMAPServer.ToLower().Contains("hotmail"))
                {
                    await SendOutlookEmailsLater(email, sendEmailsLater);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while sending scheduled email");
                throw;
            }
        }


        /// <summary>
        /// uniqueId is an IMAP UID, which is only meaningful within sourceFolderName.
        /// </summary>
        public async Task<ResponseType> ChangeEmailFolder(uint uniqueId,Guid EmailId, string sourceFolderName, string destinationFolderName)
        {
            var response = new ResponseType();

            // Maps friendly names, case-insensitively, to server folder paths. A name not in the
            // map, such as a custom label, is passed through unchanged.
            Dictionary<string, string> gmailFolderMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "inbox", "INBOX" },
                { "all mail", "[Gmail]/All Mail" },
                { "drafts", "[Gmail]/Drafts" },
                { "important", "[Gmail]/Important" },
                { "sent mail", "[Gmail]/Sent Mail" },
                { "spam", "[Gmail]/Spam" },
                { "starred", "[Gmail]/Starred" },
                { "trash", "[Gmail]/Trash" }
            };

            Dictionary<string, string> outlookFolderMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "archive", "Archive" },
                { "deleted", "Deleted" },
                { "drafts", "Drafts" },
                { "inbox", "Inbox" },
                { "junk", "Junk" },
                { "notes", "Notes" },
                { "outbox", "Outbox" },
                { "sent", "Sent" }
            };


            try
            {
                var id = _jwtToken.ExtractUserId();


                var email = await _context.Emails
                    .Where(e => e.Id == EmailId)
                    .FirstOrDefaultAsync();


                if (email == null || !await CanAccessEmail(email.Id))
                {
                    response.StatusCode = 404;
                    response.Message = "Email configuration not found";
                    return response;
                }


                // This test is case-sensitive and needs the ".com" suffix. "imap.gmail.com" counts
                // as Gmail, but "outlook.office365.com" matches neither, so no mapping is applied.
                bool isGmail = email.IMAPServer.Contains("gmail.com");
                bool isOutlook = email.IMAPServer.Contains("outlook.com") || email.IMAPServer.Contains("hotmail.com");


                // Example: on a Gmail host "Sent Mail" becomes "[Gmail]/Sent Mail", and on an
                // Outlook host "sent" becomes "Sent". "Trash" on Outlook has no entry and stays as
                // given.
                if (isGmail && gmailFolderMapping.ContainsKey(sourceFolderName.ToLower()))
                    sourceFolderName = gmailFolderMapping[sourceFolderName.ToLower()];
                else if (isOutlook && outlookFolderMapping.ContainsKey(sourceFolderName.ToLower()))
                    sourceFolderName = outlookFolderMapping[sourceFolderName.ToLower()];


                if (isGmail && gmailFolderMapping.ContainsKey(destinationFolderName.ToLower()))
                    destinationFolderName = gmailFolderMapping[destinationFolderName.ToLower()];
                else if (isOutlook && outlookFolderMapping.ContainsKey(destinationFolderName.ToLower()))
                    destinationFolderName = outlookFolderMapping[destinationFolderName.ToLower()];


                // Connects directly with the stored server settings and the decrypted password
                // instead of going through _emailClientHelper.
                using (var client = new ImapClient())
                {

                    var decryptedPassword = EncryptionHelper.Decrypt(email.Password);

                    // Connect to the IMAP server
                    await client.ConnectAsync(email.IMAPServer, email.IMAPPort, email.UseSSL);
                    await client.AuthenticateAsync(email.UserEmail, decryptedPassword);


                    // The destination is resolved first, so an unknown destination name fails
                    // before the source is opened. MailKit throws FolderNotFoundException, and the
                    // catch turns it into 500.
                    var destination = await client.GetFolderAsync(destinationFolderName);
                    await destination.OpenAsync(FolderAccess.ReadWrite);


                    var source = client.GetFolder(sourceFolderName);
                    await source.OpenAsync(FolderAccess.ReadWrite);

                    var uid = new UniqueId(uniqueId);
                    var message = await source.GetMessageAsync(uid);

                    if (message == null)
                    {
                        response.StatusCode = 404;
                        response.Message = "Email not found.";
                        return response;
                    }

                    // Moves the message by UID. The fetch above is the only existence check before
                    // the move.
                    await source.MoveToAsync(uid, destination);

                    await source.CloseAsync();
                    await client.DisconnectAsync(true);


                    response.StatusCode = 200;
                    // The message shows the resolved server path, e.g. "[Gmail]/Trash", not the
                    // name the caller passed.
                    response.Message = $"Email moved to {destinationFolderName} successfully.";


                    return response;
                }
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                response.Message = e.InnerException?.Message ?? e.Message;
                return response;
            }

        }
    }
