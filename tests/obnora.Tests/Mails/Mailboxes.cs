using System.Net.Http.Headers;
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace obnora.Tests.Mails;

// The mail accounts that scripts/services.sh makes on dovecot/postfix, and reading their mailboxes over IMAP.
public static class Mailboxes
{
    /// <summary>
    /// Host is the server both IMAP and SMTP connect to; Domain only forms the addresses.
    /// </summary>
    public const string Host = "gmail.localhost", Domain = "mail.obnora.local";
    public static string Address(string user) => $"{user}@{Domain}";

    public static object Account(string user, string? password = null) => new
    {
        email = Address(user), password = password ?? user + "-secret", imapServer = Host, imapPort = 993,
        smtpServer = Host, smtpPort = 465, accessType = 0
    };

    // Adds the account through POST api/Email/add and returns its id.
    public static async Task<Guid> AddAccount(this ObnoraFactory f, HttpClient client, string user)
    {
        Assert.Equal(200, (await client.Send(HttpMethod.Post, "/api/Email/add", Account(user))).Status);
        // The newest row for the address, because tests in a class share the database and add the
        // same account again.
        return f.Db(db => db.Emails.OrderByDescending(e => e.CreatedAt).First(e => e.UserEmail == Address(user)).Id);
    }

    // A mail from mail2 delivered by the SMTP server (submission on 465) to the account, with an optional text attachment.
    public static async Task Deliver(string to, string subject, string? attachment = null)
    {
        var body = new BodyBuilder { TextBody = "Hello " + subject };
        // The content "contents of " plus the name is what MailJobTests reads back from storage.
        if (attachment != null) body.Attachments.Add(attachment, System.Text.Encoding.UTF8.GetBytes("contents of " + attachment));
        var message = new MimeMessage { Subject = subject, Body = body.ToMessageBody() };
        message.From.Add(MailboxAddress.Parse(Address("mail2")));
        message.To.Add(MailboxAddress.Parse(Address(to)));
        using var smtp = new MailKit.Net.Smtp.SmtpClient();
        await smtp.ConnectAsync(Host, 465, true);
        await smtp.AuthenticateAsync(Address("mail2"), "mail2-secret");
        await smtp.SendAsync(message);
        await smtp.DisconnectAsync(true);
    }

    // Waits until a message whose subject contains `subject` is in the folder; returns its UID and the message.
    public static async Task<(uint Uid, MimeMessage Message)> WaitFor(string user, string folder, string subject, int seconds = 20)
    {
        // seconds * 4 tries at 250 ms apart, so the default 20 s makes 80 tries.
        for (var i = 0; i < seconds * 4; i++)
        {
            var found = await Find(user, folder, subject);
            if (found != null) return found.Value;
            await Task.Delay(250);
        }
        // Throwing fails the calling test once the time is up.
        throw new TimeoutException($"no '{subject}' in {user}/{folder}");
    }

    public static async Task<(uint Uid, MimeMessage Message)?> Find(string user, string folder, string subject)
    {
        using var imap = new ImapClient();
        await imap.ConnectAsync(Host, 993, true);
        await imap.AuthenticateAsync(Address(user), user + "-secret");
        // INBOX is reached through imap.Inbox; other folders by their exact name.
        var box = folder == "INBOX" ? imap.Inbox : await imap.GetFolderAsync(folder);
        // Read-only, so fetching a message never sets Seen, which the tests assert on.
        await box.OpenAsync(FolderAccess.ReadOnly);
        // The last UID is the newest match; with no match, the default UniqueId is not valid and
        // null is returned.
        var uid = (await box.SearchAsync(SearchQuery.SubjectContains(subject))).LastOrDefault();
        if (!uid.IsValid) return null;
        return (uid.Id, await box.GetMessageAsync(uid));
    }

    public static async Task<bool> Seen(string user, uint uid)
    {
        using var imap = new ImapClient();
        await imap.ConnectAsync(Host, 993, true);
        await imap.AuthenticateAsync(Address(user), user + "-secret");
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
        var summary = await imap.Inbox.FetchAsync([new UniqueId(uid)], MessageSummaryItems.Flags);
        // Flags were requested, so the summary carries them.
        return summary[0].Flags!.Value.HasFlag(MessageFlags.Seen);
    }

    public static async Task<(int Status, JsonElement Body)> Form(this HttpClient client, string url, Dictionary<string, string> fields, string? file = null)
    {
        var form = new MultipartFormDataContent();
        foreach (var (k, v) in fields) form.Add(new StringContent(v), k);
        if (file != null)
        {
            var content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("contents of " + file));
            content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
            form.Add(content, "Attachments", file);
        }
        var response = await client.PostAsync(url, form);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement, and reading a property from it throws.
        return ((int)response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>
    /// Eight hex characters, enough to keep subjects apart between runs.
    /// </summary>
    public static string Tag() => Guid.NewGuid().ToString("N")[..8];
}
