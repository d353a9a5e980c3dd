/*
 * Turns a request into a MimeKit message and stores it as an IMAP draft, or answers a fetched
 * message over SMTP through MailKit or System.Net.Mail. Each path first needs the mailbox settings
 * row, which holds servers, ports and an encrypted password. That password is decrypted only just
 * before authenticating. Every public-facing step runs inside a try block whose catch logs the
 * failure and rethrows it wrapped in a plain Exception. On success each method returns a list with
 * one DTO describing what was drafted or sent.
 */
using obnora.Configurations;
using obnora.DTO.Mails;
using obnora.Models;
using obnora.Utils.Helper;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

using MimeMessage = MimeKit.MimeMessage;
using MailMessage = System.Net.Mail.MailMessage;
using Models = obnora.Models;

    public partial class EmailService
    {
        /// <summary>
        /// Collects every folder of the account by walking each personal namespace in turn and
        /// appending the depth-first result for its top-level folders, so the list keeps namespace
        /// order.
        /// </summary>
        private async Task<IList<IMailFolder>> GetAllFoldersAsync(ImapClient client)
        {
            var allFolders = new List<IMailFolder>();
            foreach (var personal in client.PersonalNamespaces)
            {
                var folders = await client.GetFoldersAsync(personal);
                allFolders.AddRange(await GetSubFoldersAsync(folders));
            }
            return allFolders;
        }

        /// <summary>
        /// Walks the tree pre-order: a parent is added before its children, so [Inbox, Inbox/A,
        /// Inbox/A/B, Sent] comes out in that order. It only descends when the server reports the
        /// HasChildren attribute, so children of a folder without that flag are not listed.
        /// </summary>
        private async Task<IList<IMailFolder>> GetSubFoldersAsync(IEnumerable<IMailFolder> folders)
        {
            var allFolders = new List<IMailFolder>();
            foreach (var folder in folders)
            {
                allFolders.Add(folder);
                if (folder.Attributes.HasFlag(FolderAttributes.HasChildren))
                {
                    var subfolders = await folder.GetSubfoldersAsync();
                    allFolders.AddRange(await GetSubFoldersAsync(subfolders));
                }
            }
            return allFolders;
        }

        /// <summary>
        /// Builds the message from the request, logs in over IMAP with the stored account and
        /// appends the message to the Drafts folder instead of sending it.
        /// </summary>
        private async Task<List<SendEmailsDto>> DraftGmailEmails(SendEmails sendEmails)
        {

            var userEmails = new List<SendEmailsDto>();

            try
            {

                _logger.LogInformation("Fetching email configuration for EmailId: {EmailId}", sendEmails.EmailId);

                // A missing row raises InvalidOperationException, but the catch below wraps it, so
                // callers see the generic "Failed to draft email" exception with this one as
                // InnerException.
                var emails = await _context.Emails.Where(e => e.Id == sendEmails.EmailId).FirstOrDefaultAsync();
                if (emails == null)
                {
                    _logger.LogWarning("No email configurations found for EmailId: {EmailId}", sendEmails.EmailId);
                    throw new InvalidOperationException("No email configurations found for the user");
                }

                _logger.LogInformation("Creating MimeMessage object.");
                // Create the email message
                var message = new MimeMessage();

                message.From.Add(new MailboxAddress("Northwind Helpdesk", sendEmails.from));
                message.To.Add(new MailboxAddress("Recipient Name", sendEmails.sendTo));
                message.Subject = sendEmails.subject;
                message.Priority = sendEmails.priority;

                _logger.LogInformation("Adding CC addresses.");

                // Add CC addresses
                if (!string.IsNullOrEmpty(sendEmails.Cc))
                {
                    var ccAddresses = sendEmails.Cc.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var ccAddress in ccAddresses)
                    {
                        message.Cc.Add(new MailboxAddress(ccAddress.Trim(), ccAddress.Trim()));
                    }
                }

                _logger.LogInformation("Adding BCC addresses.");

                // Add BCC addresses
                if (!string.IsNullOrEmpty(sendEmails.Bcc))
                {
                    var bccAddresses = sendEmails.Bcc.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var bccAddress in bccAddresses)
                    {
                        message.Bcc.Add(new MailboxAddress(bccAddress.Trim(), bccAddress.Trim()));
                    }
                }

                _logger.LogInformation("Adding headers for read and delivery receipts.");

                // Add headers for read and delivery receipts
                message.Headers.Add(HeaderId.DispositionNotificationTo, sendEmails.from);
                // The receipt headers all point back to the sender address, so read and delivery
                // notices return to the From mailbox.
                message.Headers.Add("Return-Receipt-To", sendEmails.from);
                message.Headers.Add("Disposition-Notification-To", sendEmails.from);

                _logger.LogInformation("Creating BodyBuilder object.");

                // Create the message body
                var bodyBuilder = new BodyBuilder { HtmlBody = sendEmails.body };


                _logger.LogInformation("Adding attachments.");

                if (sendEmails.Attachments != null && sendEmails.Attachments.Any())
                {
                    foreach (var attachment in sendEmails.Attachments)
                    {
                        // The upload is copied into a memory stream and ToArray takes a byte copy,
                        // so disposing the stream at the end of each iteration does not affect the
                        // attachment. The content-type string must be parseable by
                        // ContentType.Parse, or the whole draft fails.
                        using var memoryStream = new MemoryStream();
                        attachment.CopyTo(memoryStream);
                        bodyBuilder.Attachments.Add(attachment.FileName, memoryStream.ToArray(), ContentType.Parse(attachment.ContentType));
                    }
                }
                message.Body = bodyBuilder.ToMessageBody();

                _logger.LogInformation("Connecting to SMTP server {SMTPServer} on port {SMTPPort}", emails.SMTPServer, emails.SMTPPort);
                using var client = new ImapClient();
                // The stored password is encrypted and is decrypted only here, right before the
                // IMAP login.
                string decryptedPassword = EncryptionHelper.Decrypt(emails.Password);
                await client.ConnectAsync(emails.IMAPServer, emails.IMAPPort, emails.UseSSL);
                await client.AuthenticateAsync(emails.UserEmail, decryptedPassword);

                _logger.LogInformation("Draft email to {Recipient}", sendEmails.sendTo);

                // Find the Drafts folder
                var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
                // Only the top-level folders of the first personal namespace are searched,
                // matching the name "Drafts" case-insensitively. A Drafts folder nested under
                // another folder or named differently is not found and the draft fails.
                var draftsFolder = folders.FirstOrDefault(f => f.Name.Equals("Drafts", StringComparison.OrdinalIgnoreCase));

                if (draftsFolder == null)
                {
                    throw new InvalidOperationException("Drafts folder not found.");
                }

                // Appending stores the complete MIME message, attachments included, on the server
                // without sending it to anyone.
                await draftsFolder.AppendAsync(message);
                // Passing true sends a LOGOUT before closing. If an exception occurs earlier, the
                // using declaration still disposes the client.
                client.Disconnect(true);
                _logger.LogInformation("Email draft successfully to {Recipient}", sendEmails.sendTo);

                // The DTO echoes the request fields rather than anything read back from the
                // server.
                var userEmailsdrafted = new SendEmailsDto
                {
                    Sender = sendEmails.from,
                    Recipient = sendEmails.sendTo,
                    Subject = sendEmails.subject,
                    Body = sendEmails.body,
                    Cc = sendEmails.Cc,
                    Bcc = sendEmails.Bcc,
                    Priority = sendEmails.priority
                };

                userEmails.Add(userEmailsdrafted);

            }
            catch (Exception ex)
            {

                _logger.LogError(ex, "Failed to draft email to {Recipient}", sendEmails.sendTo);
                throw new Exception("Failed to draft email", ex);
            }

            return userEmails;
        }


        /// <summary>
        /// Sends a reply through MailKit SMTP using the account row looked up by EmailId, fetching
        /// the original message by UniqueId to take its subject, Message-Id and, when needed, its
        /// sender.
        /// </summary>
        private async Task<List<SendEmailsDto>> ReplyGmailEmail(ReplyDto replyRequest)
        {

            var userEmails = new List<SendEmailsDto>();

            try
            {
                _logger.LogInformation("Fetching email configuration for EmailId: {EmailId}", replyRequest.EmailId);


                var emails = await _context.Emails.FirstOrDefaultAsync(e => e.Id == replyRequest.EmailId);
                if (emails == null)
                {
                    _logger.LogWarning("No email configurations found for EmailId: {EmailId}", replyRequest.EmailId);
                    throw new InvalidOperationException("No email configurations found for the user");
                }

                // The original message is needed before building the reply. Its subject and
                // Message-Id feed the reply headers, and its sender is the fallback recipient.
                MimeMessage originalMessage = await FetchEmail(emails, replyRequest.UniqueId);

                _logger.LogInformation("Creating MimeMessage object for reply.");

                // Create the reply email message
                var replyMessage = new MimeMessage();
                // The sender is always the configured account address with an empty display name,
                // whatever address the request carries.
                var From = new MailboxAddress(string.Empty, emails.UserEmail);
                if (From != null)
                {
                    replyMessage.From.Add(new MailboxAddress(From.Name, From.Address));
                }
                List<MailboxAddress> recipients;
                if (!string.IsNullOrEmpty(replyRequest.To))
                {
                    recipients = ParseAddresses(replyRequest.To);
                }
                else
                {
                    // With no explicit To, the reply goes to the original's first From entry. If
                    // that is missing or is not a mailbox, the list holds null and reading its
                    // Name below throws, which surfaces as the wrapped send failure.
                    recipients = new List<MailboxAddress> { originalMessage.From.FirstOrDefault() as MailboxAddress };
                }

                foreach (var recipient in recipients)
                {
                    // A null display name becomes "Recipient Name" and a null address becomes an
                    // empty string.
                    replyMessage.To.Add(new MailboxAddress(
                        recipient.Name ?? "Recipient Name",
                        recipient.Address ?? ""
                    ));
                }

                _logger.LogInformation("Adding CC addresses.");

                if (!string.IsNullOrEmpty(replyRequest.Cc))
                {
                    var ccAddresses = replyRequest.Cc.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var ccAddress in ccAddresses)
                    {
                        replyMessage.Cc.Add(new MailboxAddress(ccAddress.Trim(), ccAddress.Trim()));
                    }
                }

                _logger.LogInformation("Adding BCC addresses.");

                if (!string.IsNullOrEmpty(replyRequest.Bcc))
                {
                    var bccAddresses = replyRequest.Bcc.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var bccAddress in bccAddresses)
                    {
                        replyMessage.Bcc.Add(new MailboxAddress(bccAddress.Trim(), bccAddress.Trim()));
                    }
                }

                // The prefix is added unconditionally, so an original subject "Re: Invoice"
                // becomes "Re: Re: Invoice".
                replyMessage.Subject = "Re: " + originalMessage.Subject;
                replyMessage.Priority = replyRequest.priority;
                _logger.LogInformation("Adding headers for reply.");

                // Set headers to maintain conversation context
                replyMessage.InReplyTo = originalMessage.MessageId;

                _logger.LogInformation("Creating BodyBuilder object for reply.");

                // Create the message body
                var bodyBuilder = new BodyBuilder { HtmlBody = replyRequest.Body };
                _logger.LogInformation("Adding attachments for reply.");

                if (replyRequest.Attachments != null && replyRequest.Attachments.Any())
                {
                    foreach (var attachment in replyRequest.Attachments)
                    {
                        using var memoryStream = new MemoryStream();
                        attachment.CopyTo(memoryStream);
                        bodyBuilder.Attachments.Add(attachment.FileName, memoryStream.ToArray(), ContentType.Parse(attachment.ContentType));
                    }
                }

                // The body is sent as HTML only, with no plain-text alternative part.
                replyMessage.Body = bodyBuilder.ToMessageBody();

                _logger.LogInformation("Connecting to SMTP server {SMTPServer} on port {SMTPPort}", emails.SMTPServer, emails.SMTPPort);

                string decryptedPassword = EncryptionHelper.Decrypt(emails.Password);

                using var client = new MailKit.Net.Smtp.SmtpClient();
                // With the boolean overload, true asks MailKit for TLS from the start of the
                // connection, so the configured SMTP port has to accept implicit TLS.
                client.Connect(emails.SMTPServer, emails.SMTPPort, true);
                _logger.LogInformation("Authenticating as {UserEmail}", emails.UserEmail);

                client.Authenticate(emails.UserEmail, decryptedPassword);
                _logger.LogInformation("Sending reply email to {Recipients}", replyMessage.To.ToString());

                client.Send(replyMessage);
                client.Disconnect(true);

                _logger.LogInformation("Reply email sent successfully to {Recipients}", replyMessage.To.ToString());

                // Recipient is the To list rendered as one string. Cc and Bcc are not recorded in
                // the result.
                var userEmailsReplied = new SendEmailsDto
                {
                    Sender = From?.Address,
                    Recipient = replyMessage.To.ToString(),
                    Subject = replyMessage.Subject,
                    Body = replyRequest.Body,
                    Priority = replyRequest.priority
                };

                userEmails.Add(userEmailsReplied);

            }
            catch (Exception ex)
            {

                _logger.LogError(ex, "Failed to send reply email");
                throw new Exception("Failed to send reply email", ex);
            }

            return userEmails;
        }

        /// <summary>
        /// Sends the same kind of reply through System.Net.Mail. The account row is passed in
        /// instead of being loaded here, and the original message is still fetched to build the
        /// subject and the fallback recipient.
        /// </summary>
        private async Task<List<SendEmailsDto>> ReplyOutLookEmail(Models.Email email, ReplyDto reply)
        {

            var userEmails = new List<SendEmailsDto>();

            try
            {
                _logger.LogInformation("Fetching email configuration for EmailId: {EmailId}", reply.EmailId);


                MimeMessage originalMessage = await FetchEmail(email, reply.UniqueId);

                _logger.LogInformation("Creating MailMessage object for reply.");

                // System.Net.Mail has coarser priorities. Urgent maps to High, and every other
                // value, including NonUrgent, maps to Normal.
                MailMessage replyMessage = new MailMessage
                {
                    From = new MailAddress(email.UserEmail),
                    Subject = "Re: " + originalMessage.Subject,
                    Body = reply.Body,
                    IsBodyHtml = true,
                    Priority = reply.priority == MessagePriority.Urgent ? MailPriority.High : MailPriority.Normal
                };

                List<MailboxAddress> recipients;
                if (!string.IsNullOrEmpty(reply.To))
                {
                    recipients = ParseAddresses(reply.To);
                }
                else
                {
                    recipients = new List<MailboxAddress> { originalMessage.From.FirstOrDefault() as MailboxAddress };
                }

                foreach (var recipient in recipients)
                {
                    // MailAddress validates the address here. A null, empty or malformed address
                    // throws before anything is sent.
                    var Recipient = new MailAddress(
                        recipient.Address,
                        recipient.Name ?? "Recipient Name"
                    );
                    replyMessage.To.Add(Recipient);
                }

                // The receipt headers direct read and delivery notices to the configured account
                // address.
                replyMessage.Headers.Add("Disposition-Notification-To", email.UserEmail);
                replyMessage.Headers.Add("Return-Receipt-To", email.UserEmail);

                if (reply.Attachments != null && reply.Attachments.Any())
                {
                    _logger.LogInformation("Adding attachments for reply.");

                    foreach (var attachment in reply.Attachments)
                    {
                        // The stream is not disposed in this loop because the Attachment reads
                        // from it only when Send runs.
                        var memoryStream = new MemoryStream();
                        attachment.CopyTo(memoryStream);
                        // CopyTo leaves the position at the end. Without rewinding to 0, the
                        // attachment would be read from the end and arrive empty.
                        memoryStream.Position = 0; //resetposition
                        _logger.LogInformation("Adding attachment: {AttachmentName}", attachment.FileName);

                        replyMessage.Attachments.Add(new System.Net.Mail.Attachment(memoryStream, attachment.FileName, attachment.ContentType));
                    }
                }

                _logger.LogInformation("Initializing SmtpClient with server: {SMTPServer} and port: {SMTPPort}", email.SMTPServer, email.SMTPPort);

                string decryptedPassword = EncryptionHelper.Decrypt(email.Password);
                // UseDefaultCredentials must be set to false before Credentials is assigned,
                // because setting that property replaces the credentials. EnableSsl makes
                // System.Net.Mail upgrade the connection with STARTTLS. Timeout is in
                // milliseconds, so 10000000 is about 2.8 hours.
                var smtpClient = new System.Net.Mail.SmtpClient(email.SMTPServer, email.SMTPPort)
                {
                    EnableSsl = true,
                    UseDefaultCredentials = false,
                    Credentials = new NetworkCredential(email.UserEmail, decryptedPassword),
                    Timeout = 10000000
                };

                _logger.LogInformation("Connecting to SMTP server...");

                // Send is synchronous and blocks this async method until the server accepts the
                // message or the timeout elapses.
                smtpClient.Send(replyMessage);

                _logger.LogInformation("Email replied successfully to {Recipient}", originalMessage.From.Mailboxes.First().Address);


                // Recipient is taken from the original message's first sender mailbox, even when
                // reply.To named other recipients.
                var userEmailsReplied = new SendEmailsDto
                {

                    Sender = email.UserEmail,
                    Recipient = originalMessage.From.Mailboxes.First().Address,
                    Subject = replyMessage.Subject,
                    Body = reply.Body,
                    SMTPServer = email.SMTPServer,
                    SMTPPort = email.SMTPPort,
                    Priority = reply.priority
                };

                userEmails.Add(userEmailsReplied);

            }
            catch (Exception ex)
            {

                _logger.LogError(ex, "Failed to reply to email");
                // The wrapper message tells the caller to check the settings, and the real cause
                // stays in InnerException.
                throw new Exception("Failed to reply to email. Please verify your configuration settings and try again.", ex);
            }

            return userEmails;
        }
    }
