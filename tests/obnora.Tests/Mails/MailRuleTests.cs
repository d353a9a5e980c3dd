/*
 * Exercises the mail endpoints against a live mailbox server. Mail is put in place with Deliver
 * and waited for with WaitFor, and the endpoints' answers are compared with what Find and Seen
 * report from the server directly. Most answers are judged by the statusCode field in the JSON
 * body rather than by the HTTP status. Every subject carries a fresh Tag(), so mail left in the
 * shared mail3 mailbox by earlier runs never matches. The tests cover paging order, search beyond
 * the first page, isolation between accounts, folder name resolution, scheduled sending and
 * refused credentials.
 */
using System.Text.Json;
using obnora.Utils.Helper;
using static obnora.Tests.Http;
using static obnora.Tests.Mails.Mailboxes;

namespace obnora.Tests.Mails;

// The rules MailController's jobs rest on: paging, folder names, sending later, refused passwords. Account mail3.
public class MailRuleTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// Reads the status code the endpoint writes into its JSON body; the tests compare this value,
    /// not the HTTP status.
    /// </summary>
    private static int Code(JsonElement body) => body.GetProperty("statusCode").GetInt32();

    [Fact]
    public async Task Accounts_and_mails_are_paged_newest_mail_first()
    {
        var admin = await f.AdminAsync();
        var id = await f.AddAccount(admin.Client, "mail3");
        await f.AddAccount(admin.Client, "mail1");
        await f.AddAccount(admin.Client, "mail2");
        // The search matches all three addresses. Sorted by email descending, page 1 of size 2
        // holds mail3 and mail2, so page 2 holds only mail1. That gives 3 records, 2 pages, a
        // previous page and no next one.
        var (_, accounts) = await admin.Client.Send(Get, "/api/Email/get-mail-listing?PageNumber=2&PageSize=2&search=obnora&order=desc&sortBy=email");
        var page = accounts.GetProperty("data");
        Assert.Equal((3, 2, true, false), (page.GetProperty("totalRecords").GetInt32(), page.GetProperty("totalPages").GetInt32(),
            page.GetProperty("hasPreviousPage").GetBoolean(), page.GetProperty("hasNextPage").GetBoolean()));
        Assert.Equal(Address("mail1"), page.GetProperty("data").EnumerateArray().Single().GetProperty("email").GetString());

        var tag = Tag();
        // Each delivery is awaited before the next, so the three arrive in the order 1, 2, 3.
        foreach (var n in new[] { 1, 2, 3 }) { await Deliver("mail3", $"Page {tag} {n}"); await WaitFor("mail3", "INBOX", $"Page {tag} {n}"); }
        var (_, first) = await admin.Client.Send(Get, $"/api/Email/get-all-folders_mails?EmailId={id}&FolderName=INBOX&pageNumber=1&pageSize=2");
        var data = first.GetProperty("data");
        // totalCount also counts older mail in the inbox, so the expected page count is derived
        // from it. (total + 1) / 2 is the ceiling for pages of 2; for example, 5 mails give 3
        // pages.
        var total = data.GetProperty("totalCount").GetInt32();
        Assert.Equal((true, false, (total + 1) / 2), (data.GetProperty("hasNext").GetBoolean(), data.GetProperty("hasPrevious").GetBoolean(), data.GetProperty("totalPages").GetInt32()));
        // Mail is listed newest first, so the first page of 2 holds messages 3 and 2.
        Assert.Equal([$"Page {tag} 3", $"Page {tag} 2"], data.GetProperty("emails").EnumerateArray().Select(m => m.GetProperty("subject").GetString()));
        // This asks for one page past the last, for example page 4 when total is 5, which the
        // endpoint answers with 500 and a message.
        var (_, beyond) = await admin.Client.Send(Get, $"/api/Email/get-all-folders_mails?EmailId={id}&FolderName=INBOX&pageNumber={(total + 1) / 2 + 1}&pageSize=2");
        Assert.Equal((500, "Invalid page number. No emails found on this page."), (Code(beyond), beyond.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task A_search_finds_a_match_that_lies_beyond_the_first_page()
    {
        var admin = await f.AdminAsync();
        var id = await f.AddAccount(admin.Client, "mail3");
        string tag = Tag(), later = Tag();
        await Deliver("mail3", "Needle " + tag);
        await WaitFor("mail3", "INBOX", "Needle " + tag);
        // The Needle mail arrives first and two newer Hay mails follow, so with newest first and a
        // page size of 2 it lies on page 2. The search must still return it, and only it.
        foreach (var n in new[] { 1, 2 }) { await Deliver("mail3", $"Hay {later} {n}"); await WaitFor("mail3", "INBOX", $"Hay {later} {n}"); }
        var (_, found) = await admin.Client.Send(Post, $"/api/Email/filter?EmailId={id}&folder=inbox&searchQuery={tag}&pageNumber=1&pageSize=2", new { });
        Assert.Equal("Needle " + tag, found.GetProperty("data").EnumerateArray().Single().GetProperty("subject").GetString());
    }

    [Fact]
    public async Task Another_accounts_mailbox_and_pipeline_are_not_read_changed_or_deleted()
    {
        var admin = await f.AdminAsync();
        var other = await f.AdminAsync();
        var id = await f.AddAccount(admin.Client, "mail3");
        var tag = Tag();
        await Deliver("mail3", "Private " + tag, "private.txt");
        var (uid, _) = await WaitFor("mail3", "INBOX", "Private " + tag);

        // Each endpoint refuses the second admin in its own way, so the expected results differ:
        // 500, a null data field, 400 or 404.
        Assert.Equal(500, Code((await other.Client.Send(Get, $"/api/Email/get-all-folders?EmailId={id}")).Body));
        Assert.Equal(JsonValueKind.Null, (await other.Client.Send(Post, $"/api/Email/filter?EmailId={id}&folder=inbox&searchQuery={tag}", new { })).Body.GetProperty("data").ValueKind);
        Assert.Equal(400, Code((await other.Client.Send(Get, $"/api/Email/email-detail?emailId={id}&uid={uid}&FolderName=inbox")).Body));
        Assert.Equal(400, Code((await other.Client.Send(Get, $"/api/Email/get-attachments?EmailId={id}&uid={uid}&folderName=INBOX")).Body));
        // The answer is not checked here; what counts is that the IMAP Seen flag on the server
        // stays unset.
        await other.Client.Send(Post, $"/api/Email/EmailReadStatus?EmailId={id}&uniqueId={uid}&sourceFolderName=inbox&markAsRead=true");
        Assert.False(await Seen("mail3", uid));
        // A refused move must leave the message in INBOX, and a refused draft save must append
        // nothing to Drafts.
        Assert.Equal(404, Code((await other.Client.Send(Post, $"/api/Email/change-folder?uniqueId={uid}&EmailId={id}&sourceFolderName=INBOX&destinationFolderName=Archive")).Body));
        Assert.NotNull(await Find("mail3", "INBOX", "Private " + tag));
        Assert.Equal(500, Code((await other.Client.Form("/api/Email/savedraft", new() { ["EmailId"] = id.ToString(), ["from"] = Address("mail3"), ["sendTo"] = Address("mail2"), ["subject"] = "Draft " + tag })).Body));
        Assert.Null(await Find("mail3", "Drafts", "Draft " + tag));
        Assert.Equal(404, Code((await other.Client.Send(Delete, $"/api/Email/delete?EmailId={id}")).Body));
        Assert.True(f.Db(db => db.Emails.Any(e => e.Id == id)));

        // the account is linked to a pipeline of its own account, not to another account's
        var (own, theirs) = (new obnora.Models.Pipeline { Name = "Own", UserId = admin.UserId }, new obnora.Models.Pipeline { Name = "Theirs", UserId = other.UserId });
        f.Db(db => { db.Pipelines.AddRange(own, theirs); return db.SaveChanges(); });
        // Linking to the other admin's pipeline is refused with 404 and leaves its LinkedAccountId
        // null. Linking to the own pipeline succeeds and records the account id.
        Assert.Equal(404, Code((await admin.Client.Send(Put, $"/api/Email/update/{id}", new { accessType = 0, pipelineId = theirs.Id.ToString() })).Body));
        Assert.Null(f.Db(db => db.Pipelines.Single(p => p.Id == theirs.Id).LinkedAccountId));
        Assert.Equal(200, Code((await admin.Client.Send(Put, $"/api/Email/update/{id}", new { accessType = 0, pipelineId = own.Id.ToString() })).Body));
        Assert.Equal(id, f.Db(db => db.Pipelines.Single(p => p.Id == own.Id).LinkedAccountId));
    }

    [Fact]
    public async Task Folders_are_found_by_their_names_and_an_unknown_folder_is_not_recognized()
    {
        var admin = await f.AdminAsync();
        var id = await f.AddAccount(admin.Client, "mail3");
        var tag = Tag();
        // The draft is saved by multipart form, and the listing below names the folder in lower
        // case. The Drafts listing returns its items under mails, whereas the Projects listing
        // further down uses emails.
        await admin.Client.Form("/api/Email/savedraft", new() { ["EmailId"] = id.ToString(), ["from"] = Address("mail3"), ["sendTo"] = Address("mail2"), ["subject"] = "Draft " + tag });
        var (_, drafts) = await admin.Client.Send(Get, $"/api/Email/get-all-folders_mails?EmailId={id}&FolderName=drafts&pageNumber=1&pageSize=50");
        Assert.Contains(drafts.GetProperty("data").GetProperty("mails").EnumerateArray(), m => m.GetProperty("subject").GetString() == "Draft " + tag);

        // a folder of the user's own, reached through the folder list
        using (var imap = new MailKit.Net.Imap.ImapClient())
        {
            await imap.ConnectAsync(Host, 993, true);
            await imap.AuthenticateAsync(Address("mail3"), "mail3-secret");
            if (!(await imap.GetFoldersAsync(imap.PersonalNamespaces[0])).Any(x => x.Name == "Projects"))
                await imap.GetFolder(imap.PersonalNamespaces[0]).CreateAsync("Projects", true);
        }
        await Deliver("mail3", "Plan " + tag);
        var (uid, _) = await WaitFor("mail3", "INBOX", "Plan " + tag);
        Assert.Equal(200, Code((await admin.Client.Send(Post, $"/api/Email/change-folder?uniqueId={uid}&EmailId={id}&sourceFolderName=INBOX&destinationFolderName=Projects")).Body));
        // The folder was created as Projects but is requested as projects, and the moved mail is
        // still found in it.
        var (_, projects) = await admin.Client.Send(Get, $"/api/Email/get-all-folders_mails?EmailId={id}&FolderName=projects&pageNumber=1&pageSize=50");
        Assert.Contains(projects.GetProperty("data").GetProperty("emails").EnumerateArray(), m => m.GetProperty("subject").GetString() == "Plan " + tag);

        // A name that matches no folder is answered with this message, and moving mail to it fails
        // with 500.
        var (_, unknown) = await admin.Client.Send(Get, $"/api/Email/get-all-folders_mails?EmailId={id}&FolderName=Nowhere&pageNumber=1&pageSize=5");
        Assert.Equal("Folder not recognized.", unknown.GetProperty("message").GetString());
        var (_, moved) = await admin.Client.Send(Post, $"/api/Email/change-folder?uniqueId={uid}&EmailId={id}&sourceFolderName=INBOX&destinationFolderName=Nowhere");
        Assert.Equal(500, Code(moved));
    }

    [Fact]
    public async Task Mail_sent_later_goes_out_when_due_and_a_past_time_is_refused()
    {
        var admin = await f.AdminAsync();
        var id = await f.AddAccount(admin.Client, "mail3");
        var tag = Tag();
        // Builds the send-later form: Date carries the day, and Time carries the full local date
        // down to the minute.
        Dictionary<string, string> Later(DateTime at) => new()
        {
            ["EmailId"] = id.ToString(), ["Sender"] = Address("mail3"), ["Recipient"] = Address("mail3"), ["Subject"] = "Later " + tag,
            ["Body"] = "due", ["Date"] = at.ToString("yyyy-MM-dd"), ["Time"] = at.ToString("yyyy-MM-ddTHH:mm")
        };
        // A time two minutes in the past must be refused.
        var (_, past) = await admin.Client.Form("/api/Email/send-later", Later(DateTime.Now.AddMinutes(-2)));
        Assert.Equal((500, "Scheduled time must be in the future."), (Code(past), past.GetProperty("message").GetString()));

        var next = DateTime.Now.AddSeconds(70);
        // Now plus 70 s, cut down to the whole minute, always lands more than 10 s and at most 70
        // s ahead. At 12:00:49.9 it gives 12:01:00, about 10 s ahead; at 12:00:50 it gives
        // 12:02:00, 70 s ahead.
        var due = new DateTime(next.Year, next.Month, next.Day, next.Hour, next.Minute, 0);
        Assert.Equal(200, Code((await admin.Client.Form("/api/Email/send-later", Later(due))).Body));
        Assert.Null(await Find("mail3", "INBOX", "Later " + tag)); // due at least 10 s from now
        // WaitFor is passed 100 as its limit here so that the wait can outlast the scheduled
        // delay.
        var (_, message) = await WaitFor("mail3", "INBOX", "Later " + tag, 100);
        // The mail must not go out before it is due, with a margin of one second.
        Assert.True(message.Date >= new DateTimeOffset(due).AddSeconds(-1), $"sent {message.Date}, due {due}"); // the Date header keeps whole seconds
    }

    [Fact]
    public async Task Wrong_password_and_unknown_account_answer_what_the_code_sets()
    {
        var admin = await f.AdminAsync();
        // A wrong password is refused with 500 and this message, and no account row is stored for
        // the admin.
        var (_, added) = await admin.Client.Send(Post, "/api/Email/add", Account("mail3", "not-the-password"));
        Assert.Equal((500, "Your email or password is incorrect. Make sure your password is google app generated."), (Code(added), added.GetProperty("message").GetString()));
        Assert.False(f.Db(db => db.Emails.Any(e => e.UserId == admin.UserId)));

        var id = await f.AddAccount(admin.Client, "mail3");
        // A refused password update leaves the stored password, decrypted here, unchanged.
        Assert.Equal(500, Code((await admin.Client.Send(Put, $"/api/Email/update/{id}", new { accessType = 0, password = "not-the-password" })).Body));
        Assert.Equal("mail3-secret", EncryptionHelper.Decrypt(f.Db(db => db.Emails.Single(e => e.Id == id).Password)));
        // An unknown account id gives 404 on update, while sending from one gives 500 with a
        // message.
        Assert.Equal(404, Code((await admin.Client.Send(Put, $"/api/Email/update/{Guid.NewGuid()}", new { accessType = 0 })).Body));
        var (_, send) = await admin.Client.Form("/api/Email/send", new() { ["EmailId"] = Guid.NewGuid().ToString(), ["from"] = Address("mail3"), ["sendTo"] = Address("mail3") });
        Assert.Equal((500, "No email configurations found for the user"), (Code(send), send.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task Marking_read_in_an_unknown_folder_is_not_answered_as_done()
    {
        var admin = await f.AdminAsync();
        var id = await f.AddAccount(admin.Client, "mail3");
        // uid 1 is arbitrary, since the folder name alone makes the request fail with 400.
        var (_, marked) = await admin.Client.Send(Post, $"/api/Email/EmailReadStatus?EmailId={id}&uniqueId=1&sourceFolderName=Nowhere&markAsRead=true");
        Assert.Equal((400, "Folder not recognized."), (Code(marked), marked.GetProperty("message").GetString()));
    }
}
