using System.Text.Json;
using static obnora.Tests.Http;

namespace obnora.Tests.Outlook;

// EmailController: folders, messages, drafts and sending through Microsoft Graph (the stand-in).
public class EmailMessageTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// Data() asserts a 200 answer and unwraps "data". Routes answering another status must use
    /// Send directly.
    /// </summary>
    private static async Task<JsonElement> Call(Signed user, string route, object body) =>
        (await user.Client.Send(Post, "/api/emails/" + route, body)).Data();

    /// <summary>
    /// filterOn "All" is needed because the default filter hides read messages. top = 50 exceeds
    /// every mailbox these tests fill.
    /// </summary>
    private static async Task<JsonElement[]> Listed(Signed user, Guid accountId, string folderId) =>
        (await Call(user, "list-messages", new { provider = "Outlook", accountId, folderId, filterOn = "All", top = 50 }))
            .GetProperty("listMessages").EnumerateArray().ToArray();

    [Fact]
    public async Task Folders_are_listed_read_created_renamed_and_deleted()
    {
        var admin = await f.AdminAsync();
        var accountId = await f.ConnectAsync(admin, Outlook.NewAddress());
        var folders = await Call(admin, "list-folders", new { provider = "Outlook", accountId });
        // A new mailbox lists these six folders first, in this order. Take(6) ignores folders
        // created later in the test.
        Assert.Equal(["Inbox", "Drafts", "Sent Items", "Deleted Items", "Junk Email", "Archive"],
            folders.EnumerateArray().Take(6).Select(x => x.GetProperty("displayName").GetString()));
        var inboxId = folders[0].GetProperty("id").GetString();
        Assert.Equal("Inbox", (await Call(admin, "get-folder", new { provider = "Outlook", accountId, id = inboxId })).GetProperty("displayName").GetString());

        var made = await Call(admin, "create-mail-folder", new { provider = "Outlook", accountId, folderName = "Tickets" });
        var madeId = made.GetProperty("id").GetString();
        await Call(admin, "create-mail-folder", new { provider = "Outlook", accountId, folderName = "Urgent", parentId = madeId });
        // The route id is random. The folder is chosen by folderId in the body.
        var id = Guid.NewGuid();
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/emails/update-mail-folder/{id}", new { provider = "Outlook", accountId, folderId = madeId, folderName = "Cases" })).Status);
        var tree = (await Call(admin, "list-folders", new { provider = "Outlook", accountId })).EnumerateArray().First(x => x.GetProperty("id").GetString() == madeId);
        // Renaming keeps the child folder, which is still found under the parent's id.
        Assert.Equal(("Cases", "Urgent"), (tree.GetProperty("displayName").GetString(), tree.GetProperty("childFolders")[0].GetProperty("displayName").GetString()));

        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/emails/delete-mail-folder/{id}", new { provider = "Outlook", accountId, folderId = madeId })).Status);
        // Reading a deleted folder answers 500, the status used when the mailbox service rejects a
        // call.
        Assert.Equal(500, (await admin.Client.Send(Post, "/api/emails/get-folder", new { provider = "Outlook", accountId, id = madeId })).Status);
    }

    [Fact]
    public async Task Draft_is_created_updated_sent_replied_and_forwarded()
    {
        var admin = await f.AdminAsync();
        string me = Outlook.NewAddress(), them = Outlook.NewAddress();
        var accountId = await f.ConnectAsync(admin, me);
        var theirId = await f.ConnectAsync(admin, them);

        // The {{ profile.name }} placeholder is filled with the sending user's Name when the draft
        // is sent. The check is further down.
        var draft = await Call(admin, "create-draft-message", new { provider = "Outlook", accountId, subject = "Quote", actionType = "new", currentPipelineId = "none", bodyContent = "<p>Hello {{ profile.name }}</p>", toRecipientAddress = them });
        var draftId = draft.GetProperty("id").GetString();
        Assert.True(draft.GetProperty("isDraft").GetBoolean());
        await Call(admin, "update-message", new { provider = "Outlook", accountId, id = draftId, subject = "Your quote" });
        // The content is sent as base64 of the UTF-8 bytes of "42 EUR".
        await Call(admin, "add-attachment", new { provider = "Outlook", accountId, id = draftId, attachments = new[] { new { fileName = "quote.txt", base64Content = Convert.ToBase64String("42 EUR"u8.ToArray()) } } });
        Assert.Equal("quote.txt", (await Call(admin, "list-attachments", new { provider = "Outlook", accountId, id = draftId }))[0].GetProperty("name").GetString());

        var deal = f.CrmRows(admin.UserId).Deal.Id;
        // Sending answers 202, not 200, so Call cannot be used here. currentTicketId ties the send
        // to the deal.
        var (status, _) = await admin.Client.Send(Post, "/api/emails/send-draft-message", new { provider = "Outlook", accountId, id = draftId, conversationId = draft.GetProperty("conversationId").GetString(), currentTicketId = deal });
        Assert.Equal(202, status);
        Assert.Contains(await Listed(admin, accountId, "sentitems"), m => m.GetProperty("subject").GetString() == "Your quote");
        // The recipient's address is new, so this sent mail is the only message in its inbox.
        var arrived = Assert.Single(await Listed(admin, theirId, "inbox"));
        Assert.True(arrived.GetProperty("hasAttachments").GetBoolean());
        // Sending with a currentTicketId writes a DealLog row for the sending user.
        Assert.Contains(admin.UserId.ToString(), f.Db(db => db.DealLogs.Where(l => l.DealId == deal).Select(l => l.UserId.ToString()).ToList()));
        var read = await Call(admin, "get-message", new { provider = "Outlook", accountId = theirId, id = arrived.GetProperty("id").GetString() });
        Assert.Contains("Hello " + f.Db(db => db.Users.First(u => u.Id == admin.UserId).Name), read.GetProperty("bodyContent").GetString());

        var arrivedId = arrived.GetProperty("id").GetString();
        var reply = await Call(admin, "create-draft-reply", new { provider = "Outlook", accountId = theirId, id = arrivedId });
        // A reply is addressed to the original sender, and "RE: " is put before the subject.
        Assert.Equal(("RE: Your quote", me), (reply.GetProperty("subject").GetString(), reply.GetProperty("toRecipients")[0].GetProperty("emailAddress").GetProperty("address").GetString()));
        Assert.Equal(202, (await admin.Client.Send(Post, "/api/emails/send-draft-message", new { provider = "Outlook", accountId = theirId, id = reply.GetProperty("id").GetString(), currentTicketId = deal })).Status);
        var replyAll = await Call(admin, "create-draft-reply-all", new { provider = "Outlook", accountId = theirId, id = arrivedId });
        Assert.Equal("RE: Your quote", replyAll.GetProperty("subject").GetString());
        var forward = await Call(admin, "create-forward", new { provider = "Outlook", accountId = theirId, id = arrivedId });
        Assert.Equal("FW: Your quote", forward.GetProperty("subject").GetString());

        // The thread is looked up by conversationId from the sender's account. It therefore holds
        // both the sent draft and the reply that came back.
        var thread = await Call(admin, "get-message-threads", new { provider = "Outlook", accountId, id = draftId, conversationId = draft.GetProperty("conversationId").GetString() });
        Assert.Equal(["Your quote", "RE: Your quote"], thread.GetProperty("threads").EnumerateArray().Select(m => m.GetProperty("subject").GetString()));

        var later = await Call(admin, "create-draft-message", new { provider = "Outlook", accountId, subject = "Later", actionType = "new", currentPipelineId = "none", bodyContent = "x", toRecipientAddress = them });
        // A time one day ahead in round-trip ("o") format. Until that time the message waits in
        // the outbox.
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/emails/schedule-send", new { provider = "Outlook", accountId, id = later.GetProperty("id").GetString(), scheduleTime = DateTime.UtcNow.AddDays(1).ToString("o"), currentTicketId = deal })).Status);
        Assert.Equal("Later", Assert.Single(await Listed(admin, accountId, "outbox")).GetProperty("subject").GetString());
        // A scheduleTime that cannot be parsed answers 400.
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/emails/schedule-send", new { provider = "Outlook", accountId, id = later.GetProperty("id").GetString(), scheduleTime = "x", currentTicketId = Guid.Empty })).Status);
    }

    [Fact]
    public async Task Messages_are_moved_deleted_recovered_searched_marked_and_labelled()
    {
        var admin = await f.AdminAsync();
        var address = Outlook.NewAddress();
        var accountId = await f.ConnectAsync(admin, address);
        var first = await Outlook.DeliverAsync(address, "Invoice 17");
        var second = await Outlook.DeliverAsync(address, "Lunch");
        // The body shared by the batch routes that act on a list of message ids.
        object Ids(params string[] ids) => new { provider = "Outlook", accountId, ids };

        // On an unread message this marks it read.
        await Call(admin, "read-unread-messages", Ids(first));
        await Call(admin, "flag-messages", Ids(first));
        await Call(admin, "pin-messages", Ids(first));
        await Call(admin, "block-messages", Ids(first));
        await Call(admin, "report-messages", Ids(first));
        await Call(admin, "update-email-importance", new { provider = "Outlook", accountId, messageIds = new[] { first }, importance = 2 });
        var marked = (await Listed(admin, accountId, "inbox")).First(m => m.GetProperty("id").GetString() == first);
        Assert.Equal((true, "high"), (marked.GetProperty("isRead").GetBoolean(), marked.GetProperty("importance").GetString()));
        // Each marking is stored as a single-value extended property. The values are sorted
        // because their order is not checked.
        Assert.Equal(["blocked", "flagged", "pinned", "reported"], marked.GetProperty("singleValueExtendedProperties").EnumerateArray().Select(p => p.GetProperty("value").GetString()).Order());
        // Pinning again toggles the state, so the property now reads "unpinned".
        await Call(admin, "pin-messages", Ids(first));
        Assert.Contains("unpinned", (await Listed(admin, accountId, "inbox")).First(m => m.GetProperty("id").GetString() == first).GetProperty("singleValueExtendedProperties").ToString());

        await Call(admin, "open-close-messages", Ids(first));
        // With isCustom, exactly the listed ids come back, in the order given. Only the first one
        // was closed.
        var custom = await Call(admin, "list-messages", new { provider = "Outlook", accountId, folderId = "inbox", isCustom = true, filterOn = "All", messages = new[] { first, second } });
        Assert.Equal([true, false], custom.EnumerateArray().Select(m => m.GetProperty("isClosed").GetBoolean()));

        var search = await Call(admin, "search-messages", new { provider = "Outlook", accountId, folderId = "inbox", query = "invoice" });
        // Search answers a folder id, which is then listed like any other folder.
        Assert.Equal(first, Assert.Single(await Listed(admin, accountId, search.GetProperty("id").GetString()!)).GetProperty("id").GetString());

        await Call(admin, "move-message", new { provider = "Outlook", accountId, messageIds = new[] { second }, destinationFolderId = "archive" });
        // Only the second message was moved, so the archive holds one.
        Assert.Single(await Listed(admin, accountId, "archive"));
        await Call(admin, "delete-messages", Ids(first));
        Assert.Single(await Listed(admin, accountId, "deleteditems"));
        await Call(admin, "recover-messages", new { provider = "Outlook", accountId, ids = new[] { first }, destinationFolderId = "inbox" });
        // The second message is still archived, so the recovered message is the inbox's only one.
        Assert.Equal(first, Assert.Single(await Listed(admin, accountId, "inbox")).GetProperty("id").GetString());

        // Labels take no provider. They are rows in the app's own database, as the Labels check at
        // the end shows.
        var label = await Call(admin, "create-labels", new { accountId, folderName = "VIP", color = "#f00" });
        var labelId = label.GetProperty("id").GetGuid();
        await Call(admin, "move-to-label", new { accountId, labelId, messageIds = new[] { first, second } });
        // The account is new, so the label just made is the only one fetched.
        Assert.Equal(2, (await Call(admin, "fetch-labels", new { accountId }))[0].GetProperty("messages").GetArrayLength());
        await Call(admin, "remove-from-label", new { accountId, labelId, messageIds = new[] { second } });
        // Removing one id leaves the label's stored Messages list holding just the other.
        Assert.Equal([first], f.Db(db => db.Labels.First(l => l.Id == labelId).Messages!));
    }
}
