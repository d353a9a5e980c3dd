/*
 * Sends single outgoing messages over SMTP and reads mail over IMAP using stored account settings,
 * as one part of the partial EmailService class. Both send helpers decrypt the stored password,
 * connect to the account's SMTP host and port, send one plain-text message, and return a one-item
 * list that echoes what was sent. FetchFilterEmails loads an account by id, checks access, and
 * opens one IMAP connection. It then routes a folder name to a per-folder fetch method, falling
 * back to FetchEmailsFromNewFolder for other folder names on Gmail accounts. The remaining helpers
 * page folders, gather thread messages, save attachment bytes, parse address lists and walk MIME
 * trees.
 */
using obnora.DTO;
using obnora.DTO.Mails;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using SendEmailsLater = obnora.DTO.Mails.SendEmailsLater;
using System.Net.Mail;

public partial class EmailService
{
    // It Allows to send email now and later with the help of email service

    private async Task<List<SendEmailsLaterDto>> SendGmailEmailsLater(Email email, SendEmailsLater sendEmailsLater)
    {
        //collectionList to employeeWise email sent and later will maintain
        List<SendEmailsLaterDto> userEmails = new List<SendEmailsLaterDto>();

        // Any failure while building, connecting, authenticating or sending is rethrown wrapped as
        // "Failed to send email", so callers get either the one-item list or an exception, never
        // an empty list.
        try
        {
            //using  MimeKit for constructing and sending the message
            var message = new MimeMessage();
            // Both display names are fixed strings, so only the addresses come from the request.
            // The message gets a single To recipient and no Cc or Bcc entries.
            message.From.Add(new MailboxAddress("Contoso Notifications", sendEmailsLater.Sender));
            message.To.Add(new MailboxAddress("Recipient Name", sendEmailsLater.Recipient));
            message.Subject = sendEmailsLater.Subject;
            // MimeKit turns Priority into the message's priority header. It is the same value
            // copied into the returned record below.
            message.Priority = sendEmailsLater.Priority;  

            
            var builder = new BodyBuilder();
            builder.TextBody = sendEmailsLater.Body;
            // Only a text body is built, so any markup in Body is sent as literal text.
            message.Body = builder.ToMessageBody();

            // send the email via SMTP with SSL/TLS
            using (var client = new MailKit.Net.Smtp.SmtpClient())
            {
                // Password is stored encrypted and is decrypted just before authenticating. Host,
                // port and the SSL switch all come from the Email record rather than the request.
                string decryptedPassword = EncryptionHelper.Decrypt(email.Password);
                await client.ConnectAsync(email.SMTPServer, email.SMTPPort, email.UseSSL);
                await client.AuthenticateAsync(email.UserEmail, decryptedPassword);
                await client.SendAsync(message);
                // Passing true sends a QUIT before closing. The using block then disposes the
                // client even if one of these awaits throws.
                await client.DisconnectAsync(true);
            }

            // The returned record copies the request fields, including Cc and Bcc, which were not
            // added to the MIME message above.
            var newSentEmail = new SendEmailsLaterDto
            {
                Sender = sendEmailsLater.Sender,
                Recipient = sendEmailsLater.Recipient,
                Subject = sendEmailsLater.Subject,
                Body = sendEmailsLater.Body,
                Cc = sendEmailsLater.Cc,
                Bcc = sendEmailsLater.Bcc,
                Priority = sendEmailsLater.Priority
            };

            userEmails.Add(newSentEmail);
        }
        catch (Exception ex) { throw new Exception("Failed to send email", ex); }
        return userEmails; 
    }
    /// <summary>
    /// Does the same job as SendGmailEmailsLater but uses System.Net.Mail instead of MailKit, and
    /// returns the sent record inside the try block.
    /// </summary>
    private async Task<List<SendEmailsLaterDto>> SendOutlookEmailsLater(Email email, SendEmailsLater sendEmailsLater)
    {
        //collectionList to employeeWise email sent and later will maintain
        List<SendEmailsLaterDto> userEmails = new List<SendEmailsLaterDto>();
        // The message is built before the try block, so an unparsable Sender or Recipient address
        // throws a FormatException unwrapped rather than the configuration message below.
        var emailMessage = new MailMessage
        {
           From = new MailAddress(sendEmailsLater.Sender),
            Subject = sendEmailsLater.Subject,
            Body = sendEmailsLater.Body,
            IsBodyHtml = false,
        };
        emailMessage.To.Add(new MailAddress(sendEmailsLater.Recipient));
        
         //send the email via SMTP with SSL/TLS
        try
        {
            string decryptedPassword = EncryptionHelper.Decrypt(email.Password);
            // EnableSsl is always true here and email.UseSSL is not read. Timeout is in
            // milliseconds.
            var smtpClient = new System.Net.Mail.SmtpClient(email.SMTPServer.ToString(), email.SMTPPort)
            {
                    EnableSsl = true,
                    UseDefaultCredentials = false,
                    Credentials = new System.Net.NetworkCredential(email.UserEmail, decryptedPassword),
                    Timeout = 10000000,
                
                };
            
            await smtpClient.SendMailAsync(emailMessage);
            
            // The record stores the Office 365 host and port 587 as fixed values, not
            // email.SMTPServer and email.SMTPPort.
            var newSentEmail = new SendEmailsLaterDto
            {
                Sender = sendEmailsLater.Sender,
                Recipient = sendEmailsLater.Recipient,
                Subject = sendEmailsLater.Subject,
                Body = sendEmailsLater.Body,
                Cc = sendEmailsLater.Cc,
                Bcc = sendEmailsLater.Bcc,
                SMTPServer = "smtp.office365.com",
                SMTPPort = 587,
                Priority = sendEmailsLater.Priority
            };

            userEmails.Add(newSentEmail);
            return userEmails;
        }
        catch (Exception ex) 
        {
             // Wraps every send-time error, including authentication and timeout failures, with a
             // hint to check the account settings. The original error is kept as the inner
             // exception.
             throw new Exception("Failed to send email. Please verify your configuration settings and try again.", ex);
        }
    }

    /// <summary>
    /// Appends one MailFolderDto, holding the folder's full name and all its message UID numbers,
    /// to the caller-owned list. A folder that fails to open or search is logged and skipped, so
    /// the list can end up shorter than the set of folders passed in.
    /// </summary>
    private async Task FetchFolderDetailsAsync(IMailFolder folder, List<MailFolderDto> folderDetails)
    {
        try
        {
            // Open the folder
            await folder.OpenAsync(FolderAccess.ReadOnly);

            // Fetch and store required details
            var uids1 = await folder.SearchAsync(MailKit.Search.SearchQuery.All);
            var uids = uids1.ToList().Select(uid => uid.Id).ToList();
            folderDetails.Add(new MailFolderDto
            {
                Name = folder.FullName,
                UIDs = uids,
            });

            // Close the folder
            await folder.CloseAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to fetch folder details for {folder.FullName}: {ex.Message}");
        }
    }
    /// <summary>
    /// Returns one page of a folder's messages, newest first, for folders that have no dedicated
    /// fetch method. The caller must pass an already authenticated client.
    /// </summary>
    private async Task<ResponseType> FetchEmailsFromNewFolder(ImapClient client, Email email, string folderName, int pageNumber, int pageSize)
    {
        var response = new ResponseType();
        List<FetchEmailsDto> mailList = new();
        int count = 0;
        var hasNext = false;
        var hasPrevious = false;
        int totalPages = 0;

        try
        {
            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
            // The name match ignores case, so the lower-cased name passed by FetchFilterEmails
            // still finds folders whose names have capitals.
            var folder = folders.FirstOrDefault(f => f.FullName.Equals(folderName, StringComparison.OrdinalIgnoreCase));

            if (folder == null)
            {
                response.StatusCode = 200;
                response.Message = folderName + " folder not found.";
                // A missing folder still reports status 200, with Data left unset.
                return response;
            }

            await folder.OpenAsync(FolderAccess.ReadOnly);
            var totalMessages = folder.Count;

            if (totalMessages == 0)
            {
                response.Message = $"No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response;
            }

            // Calculate total pages and validate pageNumber
            totalPages = (int)Math.Ceiling((double)totalMessages / pageSize);
            if (pageNumber < 1 || pageNumber > totalPages)
            {
                // Thrown inside the try, so it surfaces as status 500 with this text. Example: 45
                // messages with pageSize 20 gives totalPages = ceil(2.25) = 3, so page 4 or page 0
                // lands here.
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            // Continuing the example, page 3 gives startIndex 40 and endIndex min(60, 45) = 45.
            var startIndex = (pageNumber - 1) * pageSize;
            var endIndex = startIndex + pageSize;
            endIndex = Math.Min(endIndex, totalMessages); // Ensure not exceeding total messages

            // Fetch UIDs and total count
            var uids = await folder.SearchAsync(MailKit.Search.SearchQuery.All);
            count = uids.Count();

            // Determine if next and previous pages exist
            hasNext = (pageNumber * pageSize) < count;
            hasPrevious = pageNumber > 1;

            // Fetch emails in reverse order for the requested page
            var allUniqueIds = uids.Reverse()
                                    .Skip(startIndex)
                                    .Take(pageSize)
                                    .ToList();
            foreach (var uniqueId in allUniqueIds)
            {
                // Each message costs two round trips, one for the full body and one for its flags.
                var message = folder.GetMessage(uniqueId);
                var summary = folder.Fetch(new List<UniqueId> { uniqueId }, MessageSummaryItems.Flags).FirstOrDefault();
                // A message counts as read only when its Seen flag is set. A missing summary
                // counts as unread.
                var read = summary != null && summary.Flags.Value.HasFlag(MessageFlags.Seen);
                var parsedMail = _mailService.ParseEmail(message);
                parsedMail.Status = read;
                parsedMail.UniqueId = uniqueId;
                // Cc and Bcc are overwritten with comma-joined bare addresses, dropping display
                // names, whatever ParseEmail put there.
                parsedMail.Cc = string.Join(", ", message.Cc.Mailboxes.Select(m => m.Address));
                parsedMail.Bcc = string.Join(", ", message.Bcc.Mailboxes.Select(m => m.Address));

                mailList.Add(parsedMail);
            }

            // The caller's shared client is disconnected here, so it comes back to
            // FetchFilterEmails already closed.
            await client.DisconnectAsync(true);

            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                Emails = mailList,
                Page = pageNumber,
                Size = pageSize,
                TotalCount = count,
                TotalPages = totalPages,
                HasPrevious = hasPrevious,
                HasNext = hasNext
            };
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            // Prefers the inner exception's text, so wrapped IMAP errors show their underlying
            // cause.
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }
    /// <summary>
    /// Writes attachment bytes under a fixed base folder resolved against the current directory,
    /// and returns a URL built from the same file name.
    /// </summary>
    private async Task<string> SaveAttachmentAsync(string fileName, byte[] content)
    {
        // Save the file to your desired location, e.g., a local folder or cloud storage
        var basePath = Path.GetFullPath("path_to_save_attachments");
        // GetFullPath collapses segments such as "..". A name like "../x.pdf" therefore resolves
        // outside the base and is rejected below. Path.Combine returns a rooted fileName
        // unchanged, so an absolute path also fails the check.
        var filePath = Path.GetFullPath(Path.Combine(basePath, fileName));
        // Adding the separator stops a sibling folder whose name merely starts with the base name
        // from passing the prefix test.
        var baseWithSeparator = basePath.EndsWith(Path.DirectorySeparatorChar) ? basePath : basePath + Path.DirectorySeparatorChar;
        if (!filePath.StartsWith(baseWithSeparator, StringComparison.Ordinal))
        {
            throw new ArgumentException("Invalid attachment file name.", nameof(fileName));
        }
        // An existing file with the same name is overwritten.
        await File.WriteAllBytesAsync(filePath, content);

        // Construct the URL if you store the file in a publicly accessible location
        var fileUrl = $"base_url_to_access_files/{fileName}";

        return fileUrl;
    }
    /// <summary>
    /// Collects messages in an already opened folder that share the given message's In-Reply-To
    /// value or contain its subject. Results are deduplicated by Message-ID.
    /// </summary>
    private async Task<List<MimeMessage>> FetchEmailThread(IMailFolder folder, MimeMessage emailMessage)
    {
        var threadMessages = new List<MimeMessage>();
        // HashSet accepts null, so among messages that lack a Message-ID only the first one found
        // is kept.
        var processedMessageIds = new HashSet<string>();

        try
        {
            // Search by In-Reply-To header
            var inReplyTo = emailMessage.Headers["In-Reply-To"];
            // A message with no In-Reply-To header skips this search, and only the subject search
            // runs.
            if (!string.IsNullOrEmpty(inReplyTo))
            {
                var query = SearchQuery.HeaderContains("In-Reply-To", inReplyTo);
                var uids = await folder.SearchAsync(query);

                foreach (var uid in uids)
                {
                    // GetMessage needs the folder to be open already, since this method never
                    // opens it. The message passed in can itself match and be included.
                    var message = folder.GetMessage(uid);
                    if (!processedMessageIds.Contains(message.MessageId))
                    {
                        threadMessages.Add(message);
                        processedMessageIds.Add(message.MessageId);
                    }
                }
            }

            // Search by subject
            var subject = emailMessage.Subject;
            if (!string.IsNullOrEmpty(subject))
            {
                // The server matches these as substrings, so a subject of "Report" also picks up
                // "Monthly Report" and its replies.
                var subjectQuery = SearchQuery.SubjectContains(subject)
                                              .Or(SearchQuery.SubjectContains("Re: " + subject))
                                              .Or(SearchQuery.SubjectContains("Fwd: " + subject));
                var uids = await folder.SearchAsync(subjectQuery);

                foreach (var uid in uids)
                {
                    var message = folder.GetMessage(uid);
                    if (!processedMessageIds.Contains(message.MessageId))
                    {
                        threadMessages.Add(message);
                        processedMessageIds.Add(message.MessageId);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Log the exception or handle it accordingly
            Console.WriteLine("Error fetching email thread messages: " + ex.Message);
        }

        // On an error the messages gathered so far are returned rather than an empty list.
        return threadMessages;
    }
    /// <summary>
    /// Loads the account by id, connects and authenticates over IMAP, then dispatches on the folder
    /// name to the matching fetch method and returns that method's Data under its own status and
    /// message.
    /// </summary>
    private async Task<ResponseType> FetchFilterEmails(Guid EmailId, string folder, int pageNumber, int pageSize)
    {
        
        var response = new ResponseType();
        try
        {
            var email = await _context.Emails
                 .Where(m => m.Id == EmailId)
                 .FirstOrDefaultAsync();

            // A missing account and a denied account get the same 200 response, so callers cannot
            // tell the two apart.
            if (email == null || !await CanAccessEmail(email.Id))
            {
                response.StatusCode = 200;
                response.Message = "No email configurations found for the user.";
                return response;
            }

            using (var client = new ImapClient())
            {
                
                string decryptedPassword = EncryptionHelper.Decrypt(email.Password);
                await client.ConnectAsync(email.IMAPServer, email.IMAPPort, email.UseSSL);
                await client.AuthenticateAsync(email.UserEmail, decryptedPassword);
                // Only the first personal namespace is listed. An account with no personal
                // namespace throws here and ends as status 500.
                var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);

                var list = new List<string>();

                // For Gmail
                if(folders.Any(a => a.FullName.Contains("[Gmail]")))
                {
                    // Get all Gmail folder names without the [Gmail] prefix
                    list = folders.Select(b => b.FullName.Replace("[Gmail]/","").Replace("[Gmail]","")).ToList();
                    if (!list.Any())
                    {
                        response.StatusCode = 400;
                        response.Message = "No folder found!";
                        return response;
                    }
                }
                

                var result = new ResponseType();

                // Strips the Gmail prefix so a name like "[Gmail]/Sent Mail" becomes "Sent Mail"
                // and matches the "sent mail" case.
                folder = folder.Replace("[Gmail]/", "").Replace("[Gmail]", "");
                // Servers whose host names lack these three words skip the switch. Result then
                // stays the empty ResponseType created above.
                if (email.IMAPServer.ToLower().Contains("gmail") || email.IMAPServer.ToLower().Contains("outlook") || email.IMAPServer.ToLower().Contains("hotmail"))
                {
                    // Switch statement based on the folder name
                    switch (folder.ToLower())
                        {
                            case "inbox":
                                var inboxResponse = await FetchALLEmailsInbox(client, email, pageNumber, pageSize);
                                result = inboxResponse;
                                break;
                            case "drafts":
                                var draftsResponse = await FetchALLEmailsDraft(client, email, pageNumber, pageSize);
                                result = draftsResponse;
                                break;
                            case "important":
                                var importantResponse = await FetchALLEmailsImportant(client, email, pageNumber, pageSize);
                                result = importantResponse;
                                break;
                            case "sent mail":
                            case "sent":
                                var sentResponse = await FetchALLEmailsSent(client, email, pageNumber, pageSize);
                                result = sentResponse;
                                break;
                            case "spam":
                            case "junk":
                                var junkResponse = await FetchALLEmailsJunk(client, email, pageNumber, pageSize);
                                result = junkResponse;
                                break;
                            case "starred":
                                var starredResponse = await FetchALLEmailsStarred(client, email, pageNumber, pageSize);
                                result = starredResponse;
                                break;
                            case "trash":
                            case "deleted":
                                var trashResponse = await FetchALLEmailsTrash(client, email, pageNumber, pageSize);
                                result = trashResponse;
                                break;
                            case "archive":
                                var archiveResponse = await FetchALLEmailsArchive(client, email, pageNumber, pageSize);
                                result = archiveResponse;
                                break;
                            case "notes":
                                var notesResponse = await FetchALLEmailsNotes(client, email, pageNumber, pageSize);
                                result = notesResponse;
                                break;
                            case "outbox":
                                var outboxResponse = await FetchALLEmailsOutbox(client, email, pageNumber, pageSize);
                                result = outboxResponse;
                                break;
                            case "all mail":
                                var emailsResponse = await FetchALLEmails(client, email, pageNumber, pageSize);
                                result = emailsResponse;
                                break;
                            default:
                                // Custom folder names are accepted only if they appear in the
                                // Gmail-derived list, compared without regard to case.
                                if (list.Contains(folder, StringComparer.OrdinalIgnoreCase))
                                {
                                    var others = await FetchEmailsFromNewFolder(client, email, folder.ToLower(), pageNumber, pageSize);
                                    result = others;
                                }
                                else
                                {
                                    response.Message = "Folder not recognized.";
                                }
                                break;
                        }

                }
                // If result is null
                if (result == null)
                {
                    response.StatusCode = 200;
                    response.Message = "No Emails found.";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = $"Email fetched successfully.";
                response.Data = result.Data;
                // Some fetch methods may already have disconnected this client, such as
                // FetchEmailsFromNewFolder.
                await client.DisconnectAsync(true);
                return response;
            }
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }
    private List<MailboxAddress> ParseAddresses(string addressList)
    {
        // This method parses the address list string into a list of MailboxAddress objects.
        var addresses = new List<MailboxAddress>();
        if (!string.IsNullOrEmpty(addressList))
        {
            // Assuming the addresses are separated by semicolons
            var emails = addressList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var email in emails)
            {
                // Instead of just extracting the local part, we should keep the full email as both the name and address
                // In a more complex scenario, you might extract display names if they're included in the string.
                addresses.Add(new MailboxAddress(email.Trim(), email.Trim()));
            }
        }
        return addresses;
    }
    /// <summary>
    /// Static, so the same dictionary lives for the whole process and is shared by every
    /// EmailService instance.
    /// </summary>
    private static readonly Dictionary<Guid, byte[]> UploadedFiles = new Dictionary<Guid, byte[]>();
    /// <summary>
    /// Writes the MIME tree to the console as type/subtype lines, indenting two spaces per level.
    /// Call it with depth 0 for the root.
    /// </summary>
    internal static void PrintPart(MimeEntity entity, int depth)
    {
        var indent = new string(' ', depth * 2);
        Console.WriteLine($"{indent}{entity.ContentType.MediaType}/{entity.ContentType.MediaSubtype}");

        if (entity is Multipart multipart)
        {
            foreach (var subpart in multipart)
            {
                PrintPart(subpart, depth + 1);
            }
        }
        else if (entity is MessagePart messagePart)
        {
            // An attached message is walked through its own body, so its parts appear one level
            // deeper.
            PrintPart(messagePart.Message.Body, depth + 1);
        }
    }
    /// <summary>
    /// Walks a MIME tree and appends one entry per named leaf part and per attached message to the
    /// caller's list.
    /// </summary>
    internal static void ExtractAttachments(MimeEntity entity, List<GetEmailDetailsDto> attachments)
    {
        if (entity is MimePart part)
        {
            string fileName = part.FileName ?? "unnamed-attachment";
            string contentType = part.ContentType.MimeType; // Gets MIME type like "application/pdf"
            string fileType = part.ContentType.MediaType;   // Gets just the media type like "application"
            long fileSize = part.Content.Stream.Length;    // Gets the stream size in bytes
            // Converts bytes to megabytes rounded to one decimal place. For example, 1,572,864
            // bytes gives 1.5.
            double fileSizeInMB = Math.Round(fileSize / (1024.0 * 1024.0), 1);
            string contentId = part.ContentId;


            // Leaf parts with no file name, such as plain or HTML body parts, are not added.
            if (!string.IsNullOrEmpty(part.FileName))
            {
                attachments.Add(new GetEmailDetailsDto
                {
                    FileName = fileName,
                    ContentType = contentType,
                    FileType = fileType,
                    FileSize = fileSizeInMB,
                    AttachmentId = contentId
                    
                });
            }
        }
        else if (entity is MessagePart messagePart)
        {
            string fileName = messagePart.ContentType.Name ?? "attached-message.eml";
            string contentType = messagePart.ContentType.MimeType;
            string fileType = "message/rfc822";
            // Here FileSize is the character count of the serialized message, not megabytes as in
            // the leaf-part branch. A null Message gives 0.
            long fileSize = messagePart.Message?.ToString().Length ?? 0;

            // Handle attached messages
            attachments.Add(new GetEmailDetailsDto
            {
                FileName = fileName,
                ContentType = contentType,
                FileType = fileType,
                FileSize = fileSize
            });
        }
        else if (entity is Multipart multipart)
        {
            // Recursively handle sub-parts of the multipart entity
            foreach (var subpart in multipart)
            {
                // Recurses into every child part, so nested multiparts are searched to any depth.
                ExtractAttachments(subpart, attachments);
            }
        }
    }
}
