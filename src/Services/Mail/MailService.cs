using MimeKit;
using obnora.DTO.Mails;

// Foreign (helper G1 owns IMailService's implementation): the smallest one that lets EmailService be built.
namespace obnora.Services.Mail
{
    public class MailService : IMailService
    {
        public FetchEmailsDto ParseEmail(MimeMessage emailMessage) => new()
        {
            Subject = emailMessage.Subject,
            From = emailMessage.From.ToString(),
            Body = emailMessage.HtmlBody ?? emailMessage.TextBody
        };
    }
}
