using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace obnora.Utils.Mails;

// Sends the program's own mails (OTP, verification, password) over SMTP: server and sender in "Smtp" settings.
public class MailSender : IMailSender
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<MailSender> _logger;

    public MailSender(IConfiguration configuration, ILogger<MailSender> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Send failures are never thrown: they are logged and false is returned, so callers must check
    /// the result. Each mail opens its own SMTP connection.
    /// </summary>
    public async Task<bool> SendEmail(string email, string subject, string html)
    {
        try
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(_configuration["Smtp:FromName"] ?? "CRM", _configuration["Smtp:From"]));
            message.To.Add(MailboxAddress.Parse(email));
            message.Subject = subject;
            message.Body = new BodyBuilder { HtmlBody = html }.ToMessageBody();

            using var client = new SmtpClient();
            var port = _configuration.GetValue("Smtp:Port", 25);
            // Without Smtp:UserName the connection has no TLS and no login. With it, port 465 uses
            // TLS from the start and other ports use StartTls.
            var socketOptions = string.IsNullOrEmpty(_configuration["Smtp:UserName"])
                ? SecureSocketOptions.None
                : port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
            await client.ConnectAsync(_configuration["Smtp:Host"], port, socketOptions);
            if (!string.IsNullOrEmpty(_configuration["Smtp:UserName"]))
                await client.AuthenticateAsync(_configuration["Smtp:UserName"], _configuration["Smtp:Password"]);
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("Mail to {Email} failed: {Message}", email, ex.Message);
            return false;
        }
    }
}
