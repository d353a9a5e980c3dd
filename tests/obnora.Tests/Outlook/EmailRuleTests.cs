using System.Text;
using static obnora.Tests.Http;

namespace obnora.Tests.Outlook;

// The rules the Outlook routes rest on: token refresh, paging and thread grouping, attach rules, errors, providers.
public class EmailRuleTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// Builds a token whose exp is five minutes in the past, with upn carrying the address. Each
    /// part is base64url without padding, as JWT segments use. The signature is a fixed text.
    /// </summary>
    private static string ExpiredToken(string address)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Part($"{{\"upn\":\"{address}\",\"exp\":{DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds()}}}") + ".sig";
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_through_the_token_route()
    {
        var admin = await f.AdminAsync();
        var address = Outlook.NewAddress();
        var accountId = await f.ConnectAsync(admin, address);
        var refresh = f.Db(db => db.Emails.First(e => e.Id == accountId).RefreshToken);
        // Only the access token is replaced; the stored refresh token stays the one that was
        // issued.
        f.Db(db => { db.Emails.First(e => e.Id == accountId).AccessToken = ExpiredToken(address); return db.SaveChanges(); });

        Assert.Equal(200, (await admin.Client.Send(Post, "/api/emails/list-folders", new { provider = "Outlook", accountId })).Status);
        var stored = f.Db(db => db.Emails.First(e => e.Id == accountId));
        // A refresh replaces both tokens, so the old refresh token is no longer current.
        Assert.True(stored.AccessToken != ExpiredToken(address) && stored.RefreshToken != refresh);

        // a refresh token that the identity platform no longer knows: the account must be reconnected
        f.Db(db => { var e = db.Emails.First(e => e.Id == accountId); e.AccessToken = ExpiredToken(address); e.RefreshToken = refresh; return db.SaveChanges(); });
        // The refresh token put back was replaced by the refresh above. Refreshing fails, and the
        // route answers 401.
        var (status, body) = await admin.Client.Send(Post, "/api/emails/list-folders", new { provider = "Outlook", accountId });
        Assert.Equal((401, "The access token has expired! Please reconnect the email account."), (status, body.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task Messages_are_paged_by_conversation_with_their_threads()
    {
        var admin = await f.AdminAsync();
        var address = Outlook.NewAddress();
        var accountId = await f.ConnectAsync(admin, address);
        // B, C and D arrive first, so they are older than every message of conversation A.
        foreach (var subject in new[] { "B", "C", "D" }) await Outlook.DeliverAsync(address, subject);
        // ArriveAsync returns the whole message, which gives A's conversationId for the replies.
        var a = (await Outlook.ArriveAsync(address, "A", null, "customer@example.test")).GetProperty("conversationId").GetString();
        await Outlook.DeliverAsync(address, "RE: A", a);
        await Outlook.DeliverAsync(address, "RE: RE: A", a);

        // newest first: the first two messages are both of A, so the page reads on until it holds two conversations
        var page = (await admin.Client.Send(Post, "/api/emails/list-messages", new { provider = "Outlook", accountId, folderId = "inbox", filterOn = "All", top = 2 })).Data();
        var listed = page.GetProperty("listMessages").EnumerateArray().ToArray();
        // Newest first, the inbox reads RE: RE: A, RE: A, A, D, C, B. With top = 2, A's three
        // messages count as one conversation, and D is the second.
        Assert.Equal(["RE: RE: A", "D"], listed.Select(m => m.GetProperty("subject").GetString()));
        Assert.Equal(["A", "RE: A", "RE: RE: A"], listed[0].GetProperty("threads").EnumerateArray().Select(m => m.GetProperty("subject").GetString()));
        // skip counts messages, not conversations: three of A plus D gives 4.
        var next = (await admin.Client.Send(Post, "/api/emails/list-messages", new { provider = "Outlook", accountId, folderId = "inbox", filterOn = "All", top = 2, skip = 4 })).Data();
        Assert.Equal(["C", "B"], next.GetProperty("listMessages").EnumerateArray().Select(m => m.GetProperty("subject").GetString()));

        // the unread filter (the default) leaves out what was read
        var read = listed[1].GetProperty("id").GetString()!;
        await admin.Client.Send(Post, "/api/emails/read-unread-messages", new { provider = "Outlook", accountId, ids = new[] { read } });
        // No filterOn is sent, so the default unread filter applies.
        var unread = (await admin.Client.Send(Post, "/api/emails/list-messages", new { provider = "Outlook", accountId, folderId = "inbox", top = 10 })).Data();
        Assert.DoesNotContain(read, unread.GetProperty("listMessages").EnumerateArray().Select(m => m.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task A_message_is_attached_once_and_only_what_is_attached_is_detached()
    {
        var admin = await f.AdminAsync();
        var address = Outlook.NewAddress();
        var emailAccountId = await f.ConnectAsync(admin, address);
        var rows = f.CrmRows(admin.UserId);
        var messageId = await Outlook.DeliverAsync(address, "Twice");
        // A deal with nothing attached answers 404, not an empty list.
        Assert.Equal(404, (await admin.Client.Send(Get, $"/api/emails/list-attached-messages/{rows.Deal.Id}?type=deal")).Status);
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/emails/attach-deal", new { messageId, dealId = rows.Deal.Id, emailAccountId })).Status);
        // Attaching the same message to the same deal again answers 409 and adds no row.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/emails/attach-deal", new { messageId, dealId = rows.Deal.Id, emailAccountId })).Status);
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/emails/attach-organization", new { messageId, organizationId = rows.Organization.Id, emailAccountId })).Status);
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/emails/attach-organization", new { messageId, organizationId = rows.Organization.Id, emailAccountId })).Status);
        // Detaching from a contact the message was never attached to answers 404 and removes
        // nothing.
        Assert.Equal(404, (await admin.Client.Send(Post, "/api/emails/detach-contact", new { messageId, contactId = rows.Contact.Id, emailAccountId })).Status);
        // Two rows remain: one for the deal and one for the organization.
        Assert.Equal(2, f.Db(db => db.EmailMessages.Count(m => m.MessageId == messageId)));
    }

    [Fact]
    public async Task Wrong_codes_unknown_ids_and_other_providers_answer_what_the_code_sets()
    {
        var admin = await f.AdminAsync();
        // An authorization code that the token endpoint refuses answers 400. The message starts
        // with the identity platform's error code.
        var (status, body) = await admin.Client.Send(Post, "/api/emails/generate-access-token", new { provider = "Outlook", authorizationCode = "M.C5_wrong" });
        Assert.Equal(400, status);
        Assert.StartsWith("AADSTS70000", body.GetProperty("message").GetString());
        // An account id with no row answers 404 before any mailbox call is made.
        Assert.Equal(404, (await admin.Client.Send(Post, "/api/emails/list-folders", new { provider = "Outlook", accountId = Guid.NewGuid() })).Status);

        var accountId = await f.ConnectAsync(admin, Outlook.NewAddress());
        (status, body) = await admin.Client.Send(Post, "/api/emails/get-message", new { provider = "Outlook", accountId, id = "AAMkunknown" });
        // An unknown message answers 500 and passes on the mailbox service's own message.
        Assert.Equal((500, "The specified object was not found in the store."), (status, body.GetProperty("message").GetString()));
        (status, body) = await admin.Client.Send(Post, "/api/emails/send-draft-message", new { provider = "Outlook", accountId, id = "AAMkunknown" });
        // Sending an unknown id answers 400 with the route's own message instead.
        Assert.Equal((400, "Failed to send the message! Invalid message id provided."), (status, body.GetProperty("message").GetString()));
        Assert.Equal(404, (await admin.Client.Send(Post, "/api/emails/configure-email", new { provider = "Outlook", pipelineId = Guid.NewGuid().ToString(), emailAddress = "nobody@outlook.test" })).Status);

        (status, body) = await admin.Client.Send(Post, "/api/emails/list-folders", new { provider = "Gmail", accountId });
        // Any provider but Outlook answers 500 with this message.
        Assert.Equal((500, "Gmail not implemented yet!"), (status, body.GetProperty("message").GetString()));
    }
}
