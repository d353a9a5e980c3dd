using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;

namespace obnora.Utils.Helper;

// Opens an IMAP session for a stored mail account: its server, port, SSL setting and decrypted password.
public class ConnectAndAuthenticateEmailClient(DatabaseContext context)
{
    public async Task<ImapClient> ConnectAndAuthenticateAsync(Guid emailId)
    {
        var email = await context.Emails.FirstOrDefaultAsync(e => e.Id == emailId)
            ?? throw new InvalidOperationException("No email configurations found for the user.");
        var client = new ImapClient();
        await client.ConnectAsync(email.IMAPServer, email.IMAPPort, email.UseSSL);
        await client.AuthenticateAsync(email.UserEmail, EncryptionHelper.Decrypt(email.Password));
        return client;
    }
}
