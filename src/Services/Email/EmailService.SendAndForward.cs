/*
 * Sends new mail and forwards messages already in an account's Inbox, through two parallel paths:
 * the Gmail variants build MimeKit messages and send them with the MailKit SMTP client, and the
 * Outlook variants build System.Net.Mail messages and send them with the framework SmtpClient.
 * Account settings come from an Email entity, which the Gmail variants load from _context.Emails
 * and the Outlook variants receive from the caller; its stored password is decrypted with
 * EncryptionHelper for both IMAP and SMTP. Forwarding first calls FetchEmail to download the
 * original over IMAP by UID, then wraps its headers and body in an HTML preamble, puts the
 * caller's note on top, attaches uploaded files and sends. Each method returns a SendEmailsDto
 * summary of what was sent, and errors raised inside its try block are logged and rethrown as a
 * plain Exception with the cause as the inner exception.
 */
using MailKit.Net.Imap;
using MimeKit;
using obnora.Configurations;
using System.Net.Mail;
using obnora.DTO.Mails;
using obnora.Models;
using MailKit;
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Text;
using obnora.Utils.Helper;

public partial class EmailService
{
    /// <summary>
    /// Looks up the account by forwardRequest.EmailId, downloads the original, and sends it from
    /// the account's own address over MailKit SMTP. The returned list always holds exactly one DTO
    /// on success.
    /// </summary>
    private async Task<List<SendEmailsDto>> ForwardGmailEmail(ForwardDto forwardRequest)
    {
        var userEmails = new List<SendEmailsDto>();

        try
        {
            _logger.LogInformation("Fetching email configuration for EmailId: {EmailId}", forwardRequest.EmailId);

            var email = await _context.Emails.FirstOrDefaultAsync(e => e.Id == forwardRequest.EmailId);
            if (email == null)
            {
                _logger.LogWarning("No email configurations found for EmailId: {EmailId}", forwardRequest.EmailId);
                // This is thrown inside the try, so callers receive it as the inner exception of
                // the generic Exception thrown by the catch below.
                throw new InvalidOperationException("No email configurations found for the user");
            }

            // FetchEmail opens its own IMAP connection, and its errors arrive already wrapped, so
            // the catch here wraps them a second time.
            var originalMessage = await FetchEmail(email, forwardRequest.UniqueId);

            _logger.LogInformation("Creating MimeMessage object for forward.");
            var message = new MimeMessage();
            var fromAddress = MailboxAddress.Parse(email.UserEmail);
            message.From.Add(fromAddress);

            if (!string.IsNullOrEmpty(forwardRequest.To))
            {
                // To is a semicolon-separated list, and RemoveEmptyEntries drops the blank entries
                // left by trailing or doubled semicolons.
                var toAddresses = forwardRequest.To.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var toAddress in toAddresses)
                {
                    // An entry written as a display name followed by an address in angle brackets
                    // splits into two parts, the name and the address. A bare address yields one
                    // part and takes the else branch. An address in angle brackets with no name
                    // also yields one part, so the untrimmed-of-brackets original text is parsed
                    // there.
                    var parts = toAddress.Trim().Split(new[] { '<', '>' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        var name = parts[0].Trim();
                        var email1 = parts[1].Trim();
                        var mailboxAddress = new MailboxAddress(name, email1);
                        message.To.Add(mailboxAddress);
                    }
                    else
                    {
                        // MailboxAddress.Parse accepts either a bare address or a bracketed one,
                        // and throws on text it cannot parse; the catch below wraps that error.
                        var mailboxAddress = MailboxAddress.Parse(toAddress.Trim());
                        message.To.Add(mailboxAddress);
                    }
                }

            }
            _logger.LogInformation("Adding CC addresses.");
            if (!string.IsNullOrEmpty(forwardRequest.Cc))
            {
                var ccAddresses = forwardRequest.Cc.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var ccAddress in ccAddresses)
                {
                    // CC entries get no angle-bracket parsing: each trimmed entry serves as both
                    // the display name and the address.
                    message.Cc.Add(new MailboxAddress(ccAddress.Trim(), ccAddress.Trim()));
                }
            }

            _logger.LogInformation("Adding BCC addresses.");
            if (!string.IsNullOrEmpty(forwardRequest.Bcc))
            {
                var bccAddresses = forwardRequest.Bcc.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var bccAddress in bccAddresses)
                {
                    message.Bcc.Add(new MailboxAddress(bccAddress.Trim(), bccAddress.Trim()));
                }

            }
            message.Subject = $"Fwd: {originalMessage.Subject}";
            message.Priority = forwardRequest.priority;
            var bodyBuilder = new BodyBuilder();
            // HtmlBody is null when the original has only a plain-text part, and then the text
            // body is inlined instead. If both are null, the quote ends after the header block.
            var originalHtmlBody = originalMessage.HtmlBody ?? originalMessage.TextBody;
            // The header block needs at least one From entry that is a MailboxAddress, because
            // First() and the cast run without a check. The To line shows only the first To
            // mailbox and is left empty when there is none. The date follows the current culture,
            // so a time of 15:07 renders as "3:07 PM".
            var forwardContent = $@"<div dir=""ltr"" class=""gmail_attr"">---------- Forwarded message ---------<br>" +
                             $"From: <strong class=\"gmail_sendername\" dir=\"auto\">{((MailboxAddress)originalMessage.From.First()).Name}</strong> " +
                             $"<span dir=\"auto\">&lt;<a href=\"mailto:{((MailboxAddress)originalMessage.From.First()).Address}\" target=\"_blank\">" +
                             $"{((MailboxAddress)originalMessage.From.First()).Address}</a>&gt;</span><br>" +
                             $"Date: {originalMessage.Date.ToString("ddd, MMM dd, yyyy 'at' h:mm tt")}<br>" +
                             $"Subject: {originalMessage.Subject}<br>" +
                             $"To: &lt;<a href=\"mailto:{originalMessage.To.Mailboxes.FirstOrDefault()?.Address}\" target=\"_blank\">" +
                             $"{originalMessage.To.Mailboxes.FirstOrDefault()?.Address}</a>&gt;<br></div><br>" +
                             $"{originalHtmlBody}";

            if (!string.IsNullOrEmpty(forwardRequest.Body))
            {
                // The caller's note goes above the quoted message in its own div and is inserted
                // as-is into the HTML.
                forwardContent = "<div>" + forwardRequest.Body + "</div><br>" + forwardContent;
            }

            bodyBuilder.HtmlBody = forwardContent;

            _logger.LogInformation("Adding attachments for forward.");
            // Each upload is copied into a memory buffer. ToArray hands BodyBuilder its own byte
            // array, so disposing the stream at the end of the using block does not affect the
            // attachment.
            if (forwardRequest.Attachments != null && forwardRequest.Attachments.Any())
            {
                foreach (var attachment in forwardRequest.Attachments)
                {
                    using (var stream = new MemoryStream())
                    {
                        attachment.CopyTo(stream);
                        bodyBuilder.Attachments.Add(attachment.FileName, stream.ToArray(), ContentType.Parse(attachment.ContentType));
                    }
                }
            }

            // ToMessageBody produces a multipart/mixed body when attachments exist, and otherwise
            // just the HTML part.
            message.Body = bodyBuilder.ToMessageBody();
            _logger.LogInformation("Connecting to SMTP server {SMTPServer} on port {SMTPPort}", email.SMTPServer, email.SMTPPort);

            // The same stored password serves both SMTP here and IMAP in FetchEmail.
            var decryptedSMTPPassword = EncryptionHelper.Decrypt(email.Password);
            using (var client = new MailKit.Net.Smtp.SmtpClient())
            {
                // Passing true asks MailKit for TLS from the moment of connection (implicit TLS),
                // so the configured port must be one that expects TLS immediately rather than
                // STARTTLS.
                client.Connect(email.SMTPServer, email.SMTPPort, true);
                _logger.LogInformation("Authenticating as {UserEmail}", email.UserEmail);
                client.Authenticate(email.UserEmail, decryptedSMTPPassword);
                _logger.LogInformation("Sending forward email to {Recipient}", forwardRequest.To);
                client.Send(message);
                client.Disconnect(true);
                _logger.LogInformation("Forward email sent successfully to {Recipient}", forwardRequest.To);
            }

            // The DTO records the raw To string and the final HTML including the preamble, but not
            // the CC or BCC lists.
            var userEmail = new SendEmailsDto
            {
                Sender = fromAddress.Address,
                Recipient = forwardRequest.To,
                Subject = message.Subject,
                Body = bodyBuilder.HtmlBody,
                Priority = forwardRequest.priority
            };
            userEmails.Add(userEmail);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to forward email");
            throw new Exception("Failed to forward email", exception);
        }

        return userEmails;
    }

    /// <summary>
    /// This is the System.Net.Mail counterpart of ForwardGmailEmail. The account entity comes from
    /// the caller instead of a database lookup, and the method returns a one-element list on
    /// success.
    /// </summary>
    private async Task<List<SendEmailsDto>> ForwardOutlookEmail(Email email, ForwardDto forwardRequest)
    {
        var userEmails = new List<SendEmailsDto>();
        try
        {
            var originalMessage = await FetchEmail(email, forwardRequest.UniqueId);

            _logger.LogInformation("Creating MailMessage object for forward.");
            // The subject is the original subject with no prefix. The priority mapping sends
            // Urgent to High and every other value to Normal.
            var message = new MailMessage()
            {
                From = new MailAddress(email.UserEmail),
                Subject = originalMessage.Subject,
                IsBodyHtml = true,
                Priority = forwardRequest.priority == MessagePriority.Urgent ? MailPriority.High : MailPriority.Normal
            };

            if (!string.IsNullOrEmpty(forwardRequest.To))
            {
                var toAddresses = forwardRequest.To.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var toAddress in toAddresses)
                {
                    // MailAddress parses each entry itself, including a display-name-plus-brackets
                    // form. It throws FormatException on malformed text, and the catch below wraps
                    // that error.
                    message.To.Add(new MailAddress(toAddress.Trim()));
                }
            }

            var forwardContent = new StringBuilder();

            // The preamble is a horizontal rule followed by a header block in Calibri 11pt.
            // AppendLine adds a newline after each fragment, which has no visible effect in HTML.
            forwardContent.AppendLine(@"<hr style=""display:inline-block;width:98%;color:#000;background-color:#000;height:1px;border:none;"">");
            forwardContent.AppendLine(@"<div id=""m_3096490127805383037divRplyFwdMsg"" dir=""ltr"">");
            forwardContent.AppendLine(@"<font face=""Calibri, sans-serif"" style=""font-size:11pt"" color=""#000000"">");

            // The name comes from the first From address and the mailto link from the first From
            // mailbox. The date uses a 24-hour pattern, so 15:07 stays 15:07.
            forwardContent.AppendLine($"<b>From:</b> {originalMessage.From.FirstOrDefault().Name} &lt;<a href=\"mailto:{originalMessage.From.Mailboxes.FirstOrDefault()?.Address}\" target=\"_blank\">{originalMessage.From.Mailboxes.FirstOrDefault()?.Address}</a>&gt;<br>");
            forwardContent.AppendLine($"<b>Sent:</b> {originalMessage.Date.ToString("dd MMMM yyyy HH:mm")}<br>");
            // The whole raw To string fills both the text and the mailto link, so with several
            // recipients the full semicolon list appears in this line.
            forwardContent.AppendLine($"<b>To:</b> {forwardRequest.To} &lt;<a href=\"mailto:{forwardRequest.To}\"  target=\"_blank\">{forwardRequest.To}</a>&gt;<br>");
            forwardContent.AppendLine($"<b>Subject:</b> {message.Subject}</font>");
            forwardContent.AppendLine(@"<div>&nbsp;</div>");
            forwardContent.AppendLine(@"</div>");

            forwardContent.AppendLine(@"<div>");
            // Only HtmlBody is used here, with no text-body fallback as in the Gmail path, so a
            // text-only original leaves this div empty.
            forwardContent.AppendLine($@"<div dir=""ltr"">{originalMessage.HtmlBody}</div>");
            forwardContent.AppendLine(@"<div class=""yj6qo""></div>");
            forwardContent.AppendLine(@"<div class=""adL""></div>");
            forwardContent.AppendLine(@"</div>");


            var fullForwardContent = forwardContent.ToString();
            if (!string.IsNullOrEmpty(forwardRequest.Body))
            {
                fullForwardContent = $@"<div>{forwardRequest.Body}</div><br>" + fullForwardContent;
            }

            // BodyBuilder and the MimeMessage below serve only to pass the HTML through MimeKit
            // and read it back as a string for message.Body.
            var bodyBuilder = new BodyBuilder
            {
                HtmlBody = fullForwardContent
            };

            _logger.LogInformation("Adding attachments for forward.");
            if (forwardRequest.Attachments != null && forwardRequest.Attachments.Any())
            {
                foreach (var attachment in forwardRequest.Attachments)
                {
                    using (var stream = new MemoryStream())
                    {
                        attachment.CopyTo(stream);
                        bodyBuilder.Attachments.Add(attachment.FileName, stream.ToArray(), ContentType.Parse(attachment.ContentType));
                        // The System.Net.Mail attachment needs its own stream. It reads at send
                        // time, after the using block has disposed the copy buffer, and a new
                        // MemoryStream built from the bytes starts at position 0.
                        message.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(stream.ToArray()), attachment.FileName, attachment.ContentType));
                    }
                }
            }

            var mimeMessage = new MimeMessage();
            mimeMessage.Body = bodyBuilder.ToMessageBody();
            // BodyParts walks the tree depth-first, so the first TextPart is the HTML part created
            // from HtmlBody. When no such part exists, the body becomes an empty string.
            var bodycontent = mimeMessage.BodyParts.OfType<TextPart>().FirstOrDefault()?.Text ?? string.Empty;
            message.Body = bodycontent;

            _logger.LogInformation("Initializing SmtpClient with server: {SMTPServer} and port: {SMTPPort}", email.SMTPServer, email.SMTPPort);

            var decryptedSMTPPassword = EncryptionHelper.Decrypt(email.Password);

            // EnableSsl on the framework SmtpClient upgrades the connection with STARTTLS after
            // connecting, unlike the implicit TLS used in the MailKit path. Timeout is in
            // milliseconds, so 10,000,000 ms is about 2.8 hours.
            using (var client = new SmtpClient(email.SMTPServer, email.SMTPPort))
            {
                client.EnableSsl = true;
                client.UseDefaultCredentials = false;
                client.Credentials = new System.Net.NetworkCredential(email.UserEmail, decryptedSMTPPassword);
                client.Timeout = 10000000;

                _logger.LogInformation("Connecting to SMTP server...");
                client.Send(message);
                _logger.LogInformation("Forward email sent successfully to {Recipients}", forwardRequest.To);
            }

            // Unlike the Gmail forward DTO, this one also records the SMTP server and port used.
            var userEmail = new SendEmailsDto
            {
                Sender = email.UserEmail,
                Recipient = forwardRequest.To,
                Subject = message.Subject,
                Body = message.Body,
                Priority = forwardRequest.priority,
                SMTPServer = email.SMTPServer,
                SMTPPort = email.SMTPPort
            };
            userEmails.Add(userEmail);

        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to forward email");
            throw new Exception("Failed to forward email", exception);
        }

        return userEmails;
    }

    /// <summary>
    /// Opens a new IMAP connection per call and opens the Inbox read-only, which leaves message
    /// flags unchanged. messageUniqueId must be a UID from that Inbox. UniqueId.Parse throws on
    /// text that is not a valid UID, and every failure is logged and rethrown wrapped.
    /// </summary>
    private async Task<MimeMessage> FetchEmail(Email email, string messageUniqueId)
    {
        try
        {
            _logger.LogInformation("Fetching email with MessageUniqueId: {MessageUniqueId}", messageUniqueId);

            using (var client = new ImapClient())
            {
                var decryptedIMAPPassword = EncryptionHelper.Decrypt(email.Password);

                await client.ConnectAsync(email.IMAPServer, email.IMAPPort, email.UseSSL);
                await client.AuthenticateAsync(email.UserEmail, decryptedIMAPPassword);

                var inbox = client.Inbox;
                await inbox.OpenAsync(FolderAccess.ReadOnly);

                var uid = UniqueId.Parse(messageUniqueId);

                var message = await inbox.GetMessageAsync(uid);
                // This disconnects cleanly before returning the message. The using block still
                // disposes the client when any step above throws.
                client.Disconnect(true);
                _logger.LogInformation("Email fetched successfully with MessageUniqueId: {MessageUniqueId}", messageUniqueId);
                return message;
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to fetch email with MessageUniqueId: {MessageUniqueId}", messageUniqueId);
            throw new Exception("Failed to fetch email", exception);
        }
    }

    /// <summary>
    /// The account record supplies only the SMTP host, port and login. The visible From address
    /// comes from the request's from field with a fixed display name, and it can differ from the
    /// account's UserEmail used to authenticate.
    /// </summary>
    private async Task<List<SendEmailsDto>> SendGmailEmails(SendEmails sendEmails)
    {
        var userEmails = new List<SendEmailsDto>();
        try
        {
            _logger.LogInformation("Fetching email configuration for EmailId: {EmailId}", sendEmails.EmailId);

            var email = await _context.Emails.Where(e => e.Id == sendEmails.EmailId).FirstOrDefaultAsync();
            if (email == null)
            {
                _logger.LogWarning("No email configurations found for EmailId: {EmailId}", sendEmails.EmailId);
                throw new InvalidOperationException("No email configurations found for the user");
            }


            _logger.LogInformation("Creating MimeMessage object.");
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress("Example Support Desk", sendEmails.from));
            // sendTo is used as a single address with a fixed display name, with no semicolon
            // splitting as done for CC and BCC.
            message.To.Add(new MailboxAddress("Recipient Name", sendEmails.sendTo));
            message.Subject = sendEmails.subject;
            message.Priority = sendEmails.priority;

            _logger.LogInformation("Adding CC addresses.");
            if (!string.IsNullOrEmpty(sendEmails.Cc))
            {
                var ccAddresses = sendEmails.Cc.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var ccAddress in ccAddresses)
                {
                    message.Cc.Add(new MailboxAddress(ccAddress.Trim(), ccAddress.Trim()));
                }
            }

            _logger.LogInformation("Adding BCC addresses.");
            if (!string.IsNullOrEmpty(sendEmails.Bcc))
            {
                var bccAddresses = sendEmails.Bcc.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var bccAddress in bccAddresses)
                {
                    message.Bcc.Add(new MailboxAddress(bccAddress.Trim(), bccAddress.Trim()));
                }
            }

            _logger.LogInformation("Adding headers for read and delivery receipts.");
            // These headers ask receiving clients to send read and delivery receipts back to the
            // request's from address.
            message.Headers.Add(HeaderId.DispositionNotificationTo, sendEmails.from);
            message.Headers.Add("Return-Receipt-To", sendEmails.from);
            message.Headers.Add("Disposition-Notification-To", sendEmails.from);

            _logger.LogInformation("Creating BodyBuilder object.");
            // The request body is always treated as HTML on this path.
            var bodyBuilder = new BodyBuilder
            {
                HtmlBody = sendEmails.body
            };
            _logger.LogInformation("Adding attachments.");
            if (sendEmails.Attachments != null && sendEmails.Attachments.Any())
            {
                foreach (var attachment in sendEmails.Attachments)
                {
                    using (var stream = new MemoryStream())
                    {
                        attachment.CopyTo(stream);
                        bodyBuilder.Attachments.Add(attachment.FileName, stream.ToArray(), ContentType.Parse(attachment.ContentType));
                    }
                }
            }
            message.Body = bodyBuilder.ToMessageBody();
            _logger.LogInformation("Connecting to SMTP server {SMTPServer} on port {SMTPPort}", email.SMTPServer, email.SMTPPort);

            var decryptedSMTPPassword = EncryptionHelper.Decrypt(email.Password);

            using (var client = new MailKit.Net.Smtp.SmtpClient())
            {
                client.Connect(email.SMTPServer, email.SMTPPort, true);
                _logger.LogInformation("Authenticating as {UserEmail}", email.UserEmail);
                client.Authenticate(email.UserEmail, decryptedSMTPPassword);
                _logger.LogInformation("Sending email to {Recipient}", sendEmails.sendTo);
                client.Send(message);
                client.Disconnect(true);
                _logger.LogInformation("Email sent successfully to {Recipient}", sendEmails.sendTo);
            }
            // The DTO echoes the request fields, including CC and BCC, rather than values read
            // back from the built message.
            var userEmail = new SendEmailsDto
            {
                Sender = sendEmails.from,
                Recipient = sendEmails.sendTo,
                Subject = sendEmails.subject,
                Body = sendEmails.body,
                Cc = sendEmails.Cc,
                Bcc = sendEmails.Bcc,
                Priority = sendEmails.priority
            };
            userEmails.Add(userEmail);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to send email to {Recipient}", sendEmails.sendTo);
            throw new Exception("Failed to send email", exception);
        }

        return userEmails;
    }
    /// <summary>
    /// Returns a single DTO rather than a list. The message is built before the try, so address
    /// format errors from MailAddress escape unwrapped and unlogged; only the send step gets the
    /// wrapped error.
    /// </summary>
    private async Task<SendEmailsDto> SendOutlookEmails(Email email, SendEmails sendEmails)
    {
        _logger.LogInformation("Creating MailMessage object.");
        var message = new MailMessage()
        {
            From = new MailAddress(sendEmails.from),
            Subject = sendEmails.subject,
            Body = sendEmails.body,
            IsBodyHtml = false,
            Priority = sendEmails.priority == MessagePriority.Urgent ? MailPriority.High : MailPriority.Normal
        };

        _logger.LogInformation("Adding recipient: {Recipient}", sendEmails.sendTo);
        message.To.Add(new MailAddress(sendEmails.sendTo));
        if (!string.IsNullOrEmpty(sendEmails.Cc))
        {
            _logger.LogInformation("Adding CC addresses.");
            var ccAddresses = sendEmails.Cc.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var ccAddress in ccAddresses)
            {
                _logger.LogInformation("Adding CC address: {CCAddress}", ccAddress);
                message.CC.Add(new MailAddress(ccAddress));
            }
        }

        if (!string.IsNullOrEmpty(sendEmails.Bcc))
        {
            _logger.LogInformation("Adding BCC addresses.");
            var bccAddresses = sendEmails.Bcc.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var bccAddress in bccAddresses)
            {
                _logger.LogInformation("Adding BCC address: {BCCAddress}", bccAddress);
                message.Bcc.Add(new MailAddress(bccAddress));
            }
        }

        _logger.LogInformation("Adding headers for read and delivery receipts.");
        // These are the same receipt headers as the MimeKit path, both pointing at the from
        // address.
        message.Headers.Add("Disposition-Notification-To", sendEmails.from);
        message.Headers.Add("Return-Receipt-To", sendEmails.from);
        if (sendEmails.Attachments != null && sendEmails.Attachments.Any())
        {
            _logger.LogInformation("Adding attachments.");
            foreach (var attachment in sendEmails.Attachments)
            {
                // The stream stays open because the Attachment reads it at send time. Position is
                // reset because CopyTo leaves it at the end; without the reset the attachment
                // would be read from the end and come out empty.
                var stream = new MemoryStream();
                attachment.CopyTo(stream);
                stream.Position = 0;
                _logger.LogInformation("Adding attachment: {AttachmentName}", attachment.FileName);
                message.Attachments.Add(new System.Net.Mail.Attachment(stream, attachment.FileName, attachment.ContentType));
            }
        }

        _logger.LogInformation("Mail message created successfully.");

        try
        {
            _logger.LogInformation("Initializing SmtpClient with server: {SMTPServer} and port: {SMTPPort}", email.SMTPServer, email.SMTPPort);

            var decryptedSMTPPassword = EncryptionHelper.Decrypt(email.Password);
            // Credentials use the account's UserEmail, while From shows the request's from
            // address. The timeout is the same 10,000,000 ms, about 2.8 hours, as in the forward
            // path.
            var client = new SmtpClient(email.SMTPServer, email.SMTPPort)
            {
                EnableSsl = true,
                UseDefaultCredentials = false,
                Credentials = new System.Net.NetworkCredential(email.UserEmail, decryptedSMTPPassword),
                Timeout = 10000000
            };

            _logger.LogInformation("Connecting to SMTP server...");
            client.Send(message);
            _logger.LogInformation("Email sent successfully to {Recipient}", sendEmails.sendTo);
            var userEmails = new SendEmailsDto
            {
                Sender = sendEmails.from,
                Recipient = sendEmails.sendTo,
                Subject = sendEmails.subject,
                Body = sendEmails.body,
                Cc = sendEmails.Cc,
                Bcc = sendEmails.Bcc,
                SMTPServer = email.SMTPServer,
                SMTPPort = email.SMTPPort,
                Priority = sendEmails.priority
            };
            return userEmails;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to send email to {Recipient}", sendEmails.sendTo);
            // The inner exception carries the actual SMTP or decryption error, and the outer
            // message is a generic prompt to check settings.
            throw new Exception("Failed to send email. Please verify your configuration settings and try again.", exception);
        }
    }
}
