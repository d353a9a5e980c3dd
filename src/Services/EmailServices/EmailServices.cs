/*
 * Forwards each email request unchanged to an injected mail sender and passes back its boolean
 * result.
 */
using obnora.Utils.Mails;
using System.Net.Mail;

namespace obnora.Services.EmailServices
{
    public class EmailServices : IEmailServices
    {
        private readonly IMailSender _mailSender;

        public EmailServices(IMailSender mailSender)
        {
            _mailSender = mailSender;
        }
        public async Task<bool> SendEmailAsync(string email, string subject, string message)
        {
            // Arguments pass through without checks, so any validation rests with the sender.
            return await _mailSender.SendEmail(email, subject, message);
        }
    }
}
