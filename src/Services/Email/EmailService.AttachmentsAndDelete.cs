/*
 * Handles three operations on a stored mailbox account: copying one attachment from an IMAP
 * message into file storage, deleting the account row with its dependent rows, and routing a
 * read/unread change to a helper chosen by folder. Each method first loads the account from
 * _context.Emails by id and checks CanAccessEmail. The IMAP paths then decrypt the stored password
 * with EncryptionHelper before connecting and logging in. Failures are not thrown to the caller:
 * each method catches exceptions and reports every outcome as a ResponseType with a StatusCode and
 * Message.
 */
using obnora.Configurations;
using obnora.DTO.Mails;
using obnora.Models;
using obnora.Services.Global;
using obnora.Utils;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using Newtonsoft.Json;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory;


public partial class EmailService
{
    /// <summary>
    /// Fetches message uid from the first folder whose name contains folderName, picks the
    /// attachment whose Content-Id equals attachmentId, uploads its bytes and returns its name,
    /// MIME type and a URL. With a non-empty attachmentId, Data is that single DTO; otherwise Data
    /// is the attachments list.
    /// </summary>
    public async Task<ResponseType> GetEmailAttachments(Guid EmailId, string uid, string folderName, string attachmentId)
    {
        var response = new ResponseType();
        var attachments = new List<GetEmailAttachmentDto>();

        try
        {
            var email = await _context.Emails.FirstOrDefaultAsync(e => e.Id == EmailId);
            // The uid is parsed before the access check, so a malformed uid throws here and ends
            // as a 500 even when the account does not exist.
            var messageUid = UniqueId.Parse(uid);

            // A missing account and a denied account both give the same 400.
            if (email == null || !await CanAccessEmail(email.Id))
            {
                response.StatusCode = 400;
                response.Message = "No email configurations found for the user.";
                return response;
            }

            using (var client = new ImapClient())
            {
                var decryptedPassword = EncryptionHelper.Decrypt(email.Password);

                // With UseSSL the connection starts in TLS (SslOnConnect); otherwise it must
                // upgrade with STARTTLS, and a server that cannot do so fails the connect and ends
                // in the catch.
                await client.ConnectAsync(email.IMAPServer, email.IMAPPort, email.UseSSL ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls);
                await client.AuthenticateAsync(email.UserEmail, decryptedPassword);


                // Only the first personal namespace is searched, with a case-insensitive substring
                // test on FullName. For example, "sent" matches "[Gmail]/Sent Mail", and when
                // several names contain the text, the first folder in server order wins.
                var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
                var targetFolder = folders.FirstOrDefault(folder => folder.FullName.Contains(folderName, StringComparison.OrdinalIgnoreCase));

                if (targetFolder == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Folder not found!";
                    return response;
                }

                await targetFolder.OpenAsync(FolderAccess.ReadOnly);
                var message = await targetFolder.GetMessageAsync(messageUid);

                // Matching is by Content-Id only. A null attachmentId selects the first attachment
                // whose ContentId is also null. When nothing matches, nothing is uploaded and the
                // method still returns 200 with an empty list.
                var attachment = message.Attachments.FirstOrDefault(x => x.ContentId == attachmentId);
                if (attachment != null)
                {
                    // A MimePart holds a file body; DecodeToAsync removes its transfer encoding
                    // (such as base64), so the stream holds the raw file bytes.
                    if (attachment is MimePart mimePart && mimePart.ContentId == attachmentId)
                    {
                        // The stream is disposed when this block ends, so the awaited upload below
                        // must finish reading it first.
                        using var stream = new MemoryStream();

                        await mimePart.Content.DecodeToAsync(stream);
                        stream.Position = 0;
                        var formFile = new FormFile(stream, 0, stream.Length, "attachment", mimePart.FileName)
                        {
                            Headers = new HeaderDictionary(),
                            ContentType = mimePart.ContentType.MimeType
                        };
                        // A missing file name falls back to "unnamed-attachment". Same-named
                        // attachments on one account map to the same path. For example, base
                        // "mail", account abc and file report.pdf give mail/abc/report.pdf.
                        var filePath = $"{_configuration["FilePaths:EmailAttachments"]}/{EmailId}/{mimePart.FileName ?? "unnamed-attachment"}";
                        // The result is dynamic, so StatusCode and Url are resolved at run time; a
                        // result without them throws and ends as a 500.
                        dynamic uploadResponse = await _storageService.UploadAsync(formFile, filePath);

                        if (uploadResponse.StatusCode != 200)
                        {
                            response.StatusCode = 409;
                            response.Message = "Unable to upload file, please try again later.";
                            return response;
                        }

                        // Here the URL comes from a second storage call on the same path with the
                        // argument 30, while the message-part branch reads Url from the upload
                        // result.
                        var responseObj = new GetEmailAttachmentDto
                        {
                            FileName = mimePart.FileName ?? "unnamed-attachment",
                            ContentType = mimePart.ContentType.MimeType,
                            Url = await _storageService.GetAsync(filePath, Convert.ToInt32(30))
                        };

                        // A non-empty attachmentId returns the single DTO at once, so only a null
                        // or empty attachmentId reaches the list.
                        if (!string.IsNullOrEmpty(attachmentId))
                        {
                            response.StatusCode = 200;
                            response.Message = "Attachment fetched successfully.";
                            response.Data = responseObj;
                            return response;
                        }

                        attachments.Add(responseObj);
                    }
                    else if (attachment is MessagePart rfc822 && rfc822.ContentId == attachmentId)
                    {
                        // An attached email has no file body, so the whole embedded message is
                        // written back out as MIME text. Its name comes from the Content-Type
                        // name, with "attached-message.eml" as the fallback for the path and the
                        // DTO.
                        using var stream = new MemoryStream();
                        await rfc822.Message.WriteToAsync(stream);
                        stream.Position = 0;
                        var formFile = new FormFile(stream, 0, stream.Length, "attachment", rfc822.ContentType.Name)
                        {
                            Headers = new HeaderDictionary(),
                            ContentType = rfc822.ContentType.MimeType
                        };
                        var filePath = $"{_configuration["FilePaths:EmailAttachments"]}/{EmailId}/{rfc822.ContentType.Name ?? "attached-message.eml"}";
                        dynamic uploadResponse = await _storageService.UploadAsync(formFile, filePath);

                        if (uploadResponse.StatusCode != 200)
                        {
                            response.StatusCode = 409;
                            response.Message = "Unable to upload file, please try again later.";
                            return response;
                        }

                        var responseObj = new GetEmailAttachmentDto
                        {
                            FileName = rfc822.ContentType.Name ?? "attached-message.eml",
                            ContentType = rfc822.ContentType.MimeType,
                            Url = (string)uploadResponse.Url
                        };

                        if (!string.IsNullOrEmpty(attachmentId))
                        {
                            response.StatusCode = 200;
                            response.Message = "Attachment fetched successfully.";
                            response.Data = responseObj;
                            return response;
                        }

                        attachments.Add(responseObj);
                    }
                }

                // Reached only when no early return fired. Early returns still dispose the client
                // through the using block, but they skip this logout.
                await client.DisconnectAsync(true);
            }

            // This is also the result when no attachment matched, or when the match was neither a
            // MimePart nor a MessagePart: 200 with an empty list.
            response.StatusCode = 200;
            response.Message = "Attachments fetched successfully.";
            response.Data = attachments;
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = $"An error occurred while downloading the file: {ex.Message}";
            return response;
        }
    }

    /// <summary>
    /// Deletes the account row and its signature, team links, messages, closed messages and labels,
    /// and unlinks the first pipeline tied to it. Only database rows change; nothing on the mail
    /// server is touched.
    /// </summary>
    public async Task<ResponseType> DeleteEmails(Guid EmailId)
    {
        var response = new ResponseType();
        try
        {
            // The Includes load each dependent collection, so the RemoveRange calls below mark
            // every loaded row as deleted in the change tracker.
            var email = await _context.Emails
                .Include(e => e.EmailSignature)
                .Include(e => e.EmailTeams)
                .Include(e => e.Messages)
                .Include(e => e.ClosedMessages)
                .Include(e => e.Labels)
                .Where(e => e.Id == EmailId)
                .FirstOrDefaultAsync();

            if (email == null || !await CanAccessEmail(email.Id))
            {
                response.StatusCode = 404;
                response.Message = "No such email found against this id.";
                return response;
            }

            // Remove related entities
            if (email.EmailSignature != null)
            {
                _context.EmailSignatures.Remove(email.EmailSignature);
            }

            if (email.EmailTeams.Any())
            {
                _context.EmailTeams.RemoveRange(email.EmailTeams);
            }

            if (email.Messages.Any())
            {
                _context.EmailMessages.RemoveRange(email.Messages);
            }

            if (email.ClosedMessages.Any())
            {
                _context.ClosedMessages.RemoveRange(email.ClosedMessages);
            }

            if (email.Labels.Any())
            {
                _context.Labels.RemoveRange(email.Labels);
            }

            // Remove linked pipelines
            var pipeline = await _context.Pipelines
                .Where(query => query.LinkedAccountId == email.Id)
                .FirstOrDefaultAsync();
            // Only the first pipeline with this LinkedAccountId is unlinked, by clearing its three
            // link fields. This save also commits the dependent removals staged above, because the
            // context saves every tracked change.
            if (pipeline != null)
            {
                pipeline.LinkedAccountId = null;
                pipeline.LinkedEmailAddress = null;
                pipeline.LinkedProvider = null;
                _context.Pipelines.Update(pipeline);
                await _context.SaveChangesAsync();
            }

            // When no pipeline matched, this one save commits the dependent removals and the
            // account removal together.
            _context.Emails.Remove(email);
            await _context.SaveChangesAsync();
            response.StatusCode = 200;
            response.Message = "Email deleted successfully.";
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            // Database errors from SaveChangesAsync usually arrive wrapped, so the inner
            // exception's text is preferred.
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }

    /// <summary>
    /// Maps the caller's folder name to a folder kind. Sent, junk and trash names go to their own
    /// helpers; other known names, and any existing folder, go to FetchEmailReadStatus. The
    /// connection opened here is used only to list folder names; the helpers get the account
    /// record, uid, folder name and flag.
    /// </summary>
    public async Task<ResponseType> ChangeEmailReadStatus(Guid EmailId, string uniqueId, string FolderName, bool markAsRead)
    {
        var response = new ResponseType();
        try
        {
            var email = await _context.Emails
                    .Where(e => e.Id == EmailId)
                    .FirstOrDefaultAsync();

            // A missing or denied account answers 200 with an explanatory message.
            if (email == null || !await CanAccessEmail(email.Id))
            {
                response.StatusCode = 200;
                response.Message = "No email configurations found for the user.";
                return response;
            }

            using (var imapClient = new ImapClient())
            {
                var decryptedPassword = EncryptionHelper.Decrypt(email.Password);
                await imapClient.ConnectAsync(email.IMAPServer, email.IMAPPort, email.UseSSL);
                await imapClient.AuthenticateAsync(email.UserEmail, decryptedPassword);

                ResponseType responseObj = new();
                var folders = await imapClient.GetFoldersAsync(imapClient.PersonalNamespaces[0]);
                List<string> fetchedFolders = new List<string>();

                // Stripping the "[Gmail]" prefix turns "[Gmail]/Sent Mail" into "Sent Mail", so
                // listed names compare with the caller's name after the same treatment.
                if (folders.Any(folder => folder.FullName.Contains("[Gmail]")))
                {
                    fetchedFolders = folders.Select(folder => folder.FullName.Replace("[Gmail]/", "").Replace("[Gmail]", "")).ToList();
                    if (!fetchedFolders.Any())
                    {
                        response.StatusCode = 400;
                        response.Message = "No folder found!";
                        return response;
                    }
                }
                else
                {
                    fetchedFolders = folders.Select(folder => folder.FullName).ToList();
                }

                // A null FolderName throws here and ends as a 500.
                FolderName = FolderName.Replace("[Gmail]/", "").Replace("[Gmail]", "");

                // Only hosts containing gmail, outlook or hotmail (any case) are handled; any
                // other host gets 400 before a helper runs.
                if (email.IMAPServer.ToLower().Contains("gmail") ||
                    email.IMAPServer.ToLower().Contains("outlook") ||
                    email.IMAPServer.ToLower().Contains("hotmail"))
                {
                    // For example, "[Gmail]/Spam" becomes "spam" and is routed to
                    // FetchEmailReadStatusJunk.
                    switch (FolderName.ToLower())
                    {
                        case "inbox":
                            responseObj = await FetchEmailReadStatus(email, uniqueId, FolderName, markAsRead);
                            break;

                        case "drafts":
                            responseObj = await FetchEmailReadStatus(email, uniqueId, FolderName, markAsRead);
                            break;

                        case "important":
                            responseObj = await FetchEmailReadStatus(email, uniqueId, FolderName, markAsRead);
                            break;

                        case "sent mail":
                        case "sent":
                            responseObj = await FetchEmailReadStatusSent(email, uniqueId, FolderName, markAsRead);
                            break;

                        case "spam":
                        case "junk":
                            responseObj = await FetchEmailReadStatusJunk(email, uniqueId, FolderName, markAsRead);
                            break;

                        case "starred":
                            responseObj = await FetchEmailReadStatus(email, uniqueId, FolderName, markAsRead);
                            break;

                        case "trash":
                        case "deleted":
                            responseObj = await FetchEmailReadStatusTrash(email, uniqueId, FolderName, markAsRead);
                            break;

                        case "archive":
                            responseObj = await FetchEmailReadStatus(email, uniqueId, FolderName, markAsRead);
                            break;

                        case "notes":
                            responseObj = await FetchEmailReadStatus(email, uniqueId, FolderName, markAsRead);
                            break;

                        case "outbox":
                            responseObj = await FetchEmailReadStatus(email, uniqueId, FolderName, markAsRead);
                            break;

                        case "all mail":
                            responseObj = await FetchEmailReadStatus(email, uniqueId, FolderName, markAsRead);
                            break;

                        default:
                            // A custom folder must equal a listed, normalized name, ignoring case;
                            // the helper then receives the name in lowercase.
                            if (fetchedFolders.Contains(FolderName, StringComparer.OrdinalIgnoreCase))
                            {
                                responseObj = await FetchEmailReadStatus(email, uniqueId, FolderName.ToLower(), markAsRead);
                            }
                            else
                            {
                                response.StatusCode = 400;
                                response.Message = "Folder not recognized.";
                                return response;
                            }
                            break;
                    }
                }
                else
                {
                    response.StatusCode = 400;
                    response.Message = "Email server not supported.";
                    return response;
                }

                // A null helper result still answers 200, with the message that no emails were
                // found.
                if (responseObj == null)
                {
                    response.StatusCode = 200;
                    response.Message = "No Emails found.";
                    return response;
                }

                // A non-200 helper result is passed back to the caller unchanged.
                if (responseObj.StatusCode != 200)
                {
                    return responseObj;
                }

                response.StatusCode = 200;
                response.Message = "Email read successfully!";
                await imapClient.DisconnectAsync(true);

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
}
