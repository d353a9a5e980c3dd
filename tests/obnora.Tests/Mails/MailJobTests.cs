using System.Text.Json;
using static obnora.Tests.Http;
using static obnora.Tests.Mails.Mailboxes;

namespace obnora.Tests.Mails;

// MailController (api/Email) with the account mail1 on the local dovecot/postfix; mail2 writes to it and receives from it.
public class MailJobTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// The body's own statusCode, which the asserts check instead of the HTTP status.
    /// </summary>
    private static int Code(JsonElement body) => body.GetProperty("statusCode").GetInt32();

    [Fact]
    public async Task Account_is_checked_added_listed_updated_and_deleted()
    {
        var admin = await f.AdminAsync();
        // Before the add, the check answers 200 and reports that the address is not yet stored.
        var (_, check) = await admin.Client.Send(Get, "/api/Email/check-email-exists?email=" + Address("mail2"));
        Assert.Equal((200, false), (Code(check), check.GetProperty("data").GetProperty("emailExists").GetBoolean()));
        var id = await f.AddAccount(admin.Client, "mail2");
        var stored = f.Db(db => db.Emails.Single(e => e.Id == id));
        // The row belongs to the calling admin, and the port is the 993 that Account sends.
        Assert.Equal((admin.UserId, 993), (stored.UserId, stored.IMAPPort));
        // The password is not kept as sent; MailRuleTests decrypts it back with EncryptionHelper.
        Assert.NotEqual("mail2-secret", stored.Password);
        // Once the address is stored, the same check answers 400 in the body.
        Assert.Equal(400, Code((await admin.Client.Send(Get, "/api/Email/check-email-exists?email=" + Address("mail2"))).Body));

        var (_, ddl) = await admin.Client.Send(Get, "/api/Email/get-email-ddl");
        Assert.Equal(id, ddl.GetProperty("data")[0].GetProperty("emailId").GetGuid());
        var (_, list) = await admin.Client.Send(Get, "/api/Email/get-mail-listing?PageNumber=1&PageSize=10&search=mail2&order=asc&sortBy=email");
        Assert.Equal(Address("mail2"), list.GetProperty("data").GetProperty("data")[0].GetProperty("email").GetString());
        var (status, all) = await admin.Client.Send(Get, "/api/Email/get-mail-listing?PageNumber=1&PageSize=10"); // search, order and sortBy are optional
        Assert.Equal(200, status);
        Assert.Equal(Address("mail2"), all.GetProperty("data").GetProperty("data")[0].GetProperty("email").GetString());

        // The update repeats the right password; a wrong one is answered with 500 (see
        // MailRuleTests).
        var (_, updated) = await admin.Client.Send(Put, $"/api/Email/update/{id}", new { accessType = 0, isReadReceipt = true, password = "mail2-secret", imapPort = 993 });
        Assert.Equal(200, Code(updated));
        Assert.True(f.Db(db => db.Emails.Single(e => e.Id == id).IsReadReceipt));

        Assert.Equal(200, Code((await admin.Client.Send(Delete, $"/api/Email/delete?EmailId={id}")).Body));
        Assert.False(f.Db(db => db.Emails.Any(e => e.Id == id)));
    }

    [Fact]
    public async Task Folders_and_mails_are_listed_and_a_delivered_mail_is_read_with_its_attachment()
    {
        var admin = await f.AdminAsync();
        var id = await f.AddAccount(admin.Client, "mail1");
        var subject = "Invoice " + Tag();
        await Deliver("mail1", subject, "invoice.txt");
        // Delivery is asynchronous, so WaitFor polls IMAP until the mail lands and gives its UID.
        var (uid, _) = await WaitFor("mail1", "INBOX", subject);

        var (_, folders) = await admin.Client.Send(Get, $"/api/Email/get-all-folders?EmailId={id}");
        // Assert.Equal compares the sequence, so both the folder names and their order must match.
        Assert.Equal(["INBOX", "Archive", "Drafts", "Junk", "Sent", "Trash"], folders.GetProperty("data").EnumerateArray().Select(e => e.GetString()));

        // "inbox" in lower case still reaches INBOX.
        var (_, mails) = await admin.Client.Send(Get, $"/api/Email/get-all-folders_mails?EmailId={id}&FolderName=inbox&pageNumber=1&pageSize=5");
        var listed = mails.GetProperty("data").GetProperty("emails").EnumerateArray().First(m => m.GetProperty("subject").GetString() == subject);
        // status is false because the mail is still unread: Find opens the folder read-only, so it
        // never sets Seen.
        Assert.Equal((uid, Address("mail2"), false), (listed.GetProperty("uniqueId").GetProperty("id").GetUInt32(), listed.GetProperty("sender").GetString(), listed.GetProperty("status").GetBoolean()));

        var (_, detail) = await admin.Client.Send(Get, $"/api/Email/email-detail?emailId={id}&uid={uid}&FolderName=inbox");
        Assert.Equal((200, "invoice.txt"), (Code(detail), detail.GetProperty("data")[0].GetProperty("fileName").GetString()));

        var (_, files) = await admin.Client.Send(Get, $"/api/Email/get-attachments?EmailId={id}&uid={uid}&folderName=INBOX");
        Assert.Equal(200, Code(files));
        Assert.Contains("invoice.txt", files.GetProperty("data")[0].GetProperty("url").GetString());
        // The storage stub keeps objects as files; the object name
        // email-attachments/{id}/invoice.txt has its slashes escaped as %2F.
        Assert.Equal("contents of invoice.txt", File.ReadAllText($"/tmp/obnora-stubs/gcs/data/obnora/email-attachments%2F{id}%2Finvoice.txt"));
    }

    [Fact]
    public async Task Mail_is_sent_saved_as_draft_replied_to_and_forwarded()
    {
        var admin = await f.AdminAsync();
        var id = await f.AddAccount(admin.Client, "mail1");
        // The tag makes each subject unique, since mailboxes keep mail from earlier tests and
        // SubjectContains would match it too.
        string tag = Tag(), from = Address("mail1"), to = Address("mail2");

        var (_, sent) = await admin.Client.Form("/api/Email/send", new() { ["EmailId"] = id.ToString(), ["from"] = from, ["sendTo"] = to, ["subject"] = "Offer " + tag, ["body"] = "<p>Our offer</p>" }, "offer.txt");
        Assert.Equal(200, Code(sent));
        var (_, offer) = await WaitFor("mail2", "INBOX", "Offer " + tag);
        Assert.Equal((from, "offer.txt"), (offer.From.Mailboxes.First().Address, offer.Attachments.Single().ContentDisposition.FileName));

        Assert.Equal(200, Code((await admin.Client.Form("/api/Email/savedraft", new() { ["EmailId"] = id.ToString(), ["from"] = from, ["sendTo"] = to, ["subject"] = "Draft " + tag, ["body"] = "later" })).Body));
        await WaitFor("mail1", "Drafts", "Draft " + tag);
        // One draft matches the tag, so Single fails if the filter also returned other drafts.
        var (_, draft) = await admin.Client.Send(Post, $"/api/Email/filter?EmailId={id}&folder=drafts&searchQuery={tag}", new { });
        Assert.Equal("Draft " + tag, draft.GetProperty("data").EnumerateArray().Single().GetProperty("subject").GetString());

        await Deliver("mail1", "Question " + tag);
        var (uid, _) = await WaitFor("mail1", "INBOX", "Question " + tag);
        // UniqueId is the UID of the mail in mail1's INBOX; the reply goes to its sender, mail2.
        Assert.Equal(200, Code((await admin.Client.Form("/api/Email/reply-email", new() { ["EmailId"] = id.ToString(), ["UniqueId"] = uid.ToString(), ["Body"] = "Answer" })).Body));
        var (_, reply) = await WaitFor("mail2", "INBOX", "Re: Question " + tag);
        Assert.Equal(from, reply.From.Mailboxes.First().Address);
        // The reply carries In-Reply-To, tying it to the question it answers.
        Assert.NotNull(reply.InReplyTo);

        Assert.Equal(200, Code((await admin.Client.Form("/api/Email/forward-email", new() { ["EmailId"] = id.ToString(), ["UniqueId"] = uid.ToString(), ["To"] = to, ["Body"] = "FYI" })).Body));
        var (_, forward) = await WaitFor("mail2", "INBOX", "Fwd: Question " + tag);
        Assert.Contains("Forwarded message", forward.HtmlBody);
    }

    [Fact]
    public async Task Mails_are_filtered_moved_and_marked_read_and_unread()
    {
        var admin = await f.AdminAsync();
        var id = await f.AddAccount(admin.Client, "mail1");
        var tag = Tag();
        await Deliver("mail1", "Report " + tag);
        var (uid, _) = await WaitFor("mail1", "INBOX", "Report " + tag);

        var (_, filtered) = await admin.Client.Send(Post, $"/api/Email/filter?EmailId={id}&folder=inbox&searchQuery={tag}&pageNumber=1&pageSize=20", new { });
        Assert.Equal("Report " + tag, filtered.GetProperty("data").EnumerateArray().Single().GetProperty("subject").GetString());
        var (status, none) = await admin.Client.Send(Post, $"/api/Email/filter?EmailId={id}&folder=inbox", new { fromDate = "2020-01-01", toDate = "2020-01-31" }); // searchQuery is optional
        Assert.Equal(200, status);
        // A 2020 range holds none of these mails, and the answer's data is null rather than an
        // empty array.
        Assert.Equal(JsonValueKind.Null, none.GetProperty("data").ValueKind);

        Assert.Equal(200, Code((await admin.Client.Send(Post, $"/api/Email/EmailReadStatus?EmailId={id}&uniqueId={uid}&sourceFolderName=inbox&markAsRead=true")).Body));
        // Seen reads the flag over IMAP, so this checks the server, not the API's answer.
        Assert.True(await Seen("mail1", uid));
        Assert.Equal(200, Code((await admin.Client.Send(Post, $"/api/Email/EmailReadStatus?EmailId={id}&uniqueId={uid}&sourceFolderName=inbox&markAsRead=false")).Body));
        Assert.False(await Seen("mail1", uid));

        Assert.Equal(200, Code((await admin.Client.Send(Post, $"/api/Email/change-folder?uniqueId={uid}&EmailId={id}&sourceFolderName=INBOX&destinationFolderName=Archive")).Body));
        await WaitFor("mail1", "Archive", "Report " + tag);
        // Gone from INBOX after showing up in Archive, so the mail was moved, not copied.
        Assert.Null(await Find("mail1", "INBOX", "Report " + tag));
    }

    [Fact]
    public async Task A_mail_received_as_bcc_is_forwarded()
    {
        var admin = await f.AdminAsync();
        var id = await f.AddAccount(admin.Client, "mail1");
        var subject = "Blind " + Tag();
        // mail1 is only a Bcc recipient, so no To or Cc header names the account that forwards it.
        var message = new MimeKit.MimeMessage { Subject = subject, Body = new MimeKit.TextPart("plain") { Text = "hidden" } };
        message.From.Add(MimeKit.MailboxAddress.Parse(Address("mail2")));
        message.Bcc.Add(MimeKit.MailboxAddress.Parse(Address("mail1")));
        // A separate SMTP session, because Deliver always puts the account in To.
        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            await smtp.ConnectAsync(Host, 465, true);
            await smtp.AuthenticateAsync(Address("mail2"), "mail2-secret");
            await smtp.SendAsync(message);
        }
        var (uid, _) = await WaitFor("mail1", "INBOX", subject);
        Assert.Equal(200, Code((await admin.Client.Form("/api/Email/forward-email", new() { ["EmailId"] = id.ToString(), ["UniqueId"] = uid.ToString(), ["To"] = Address("mail2"), ["Body"] = "FYI" })).Body));
        await WaitFor("mail2", "INBOX", "Fwd: " + subject);
    }
}
