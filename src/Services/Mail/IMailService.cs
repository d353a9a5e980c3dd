/*
 * Declares converting a MimeKit MimeMessage into a FetchEmailsDto synchronously.
 */
using obnora.DTO.Mails;
using MimeKit;

namespace obnora.Services.Mail
{
    public interface IMailService
    {
        FetchEmailsDto ParseEmail(MimeMessage emailMessage);
    }
}
