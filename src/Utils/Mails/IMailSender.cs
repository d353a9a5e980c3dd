/*
 * Sends an HTML email to an address and reports success as a bool.
 */
namespace obnora.Utils.Mails;
public interface IMailSender
{
    Task<bool> SendEmail(string email, string subject, string html);
}
