/*
 * Maps a MimeKit message to FetchEmailsDto in a single expression, with no I/O.
 */
using MimeKit;
using obnora.DTO.Mails;

namespace obnora.Services.Mail
{
    // Turns a MimeKit message into the list entry that the mail listings answer.
    public class MailService : IMailService
    {
        /// <summary>
        /// Sender is the first From address, or null when there is none. To, Cc and Bcc are joined
        /// with ", " and become empty strings when absent. The HTML body is used before plain text,
        /// and Date is converted to UTC.
        /// </summary>
        public FetchEmailsDto ParseEmail(MimeMessage emailMessage) => new()
        {
            Sender = emailMessage.From.Mailboxes.FirstOrDefault()?.Address,
            To = string.Join(", ", emailMessage.To.Mailboxes.Select(m => m.Address)),
            Cc = string.Join(", ", emailMessage.Cc.Mailboxes.Select(m => m.Address)),
            Bcc = string.Join(", ", emailMessage.Bcc.Mailboxes.Select(m => m.Address)),
            Subject = emailMessage.Subject,
            Body = emailMessage.HtmlBody ?? emailMessage.TextBody,
            DateTime = emailMessage.Date.UtcDateTime,
            Priority = emailMessage.Priority
        };
    }
}
