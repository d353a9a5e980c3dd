using static obnora.Tests.Http;

namespace obnora.Tests.Outlook;

// EmailController: messages attached to deals, organizations and contacts; the lists the mail screens read.
public class EmailAttachTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Messages_are_attached_to_and_detached_from_deals_organizations_and_contacts()
    {
        var admin = await f.AdminAsync();
        var address = Outlook.NewAddress();
        var emailAccountId = await f.ConnectAsync(admin, address);
        var rows = f.CrmRows(admin.UserId);
        var first = await Outlook.DeliverAsync(address, "Order 66");
        // The reply reuses the first message's conversationId, so both messages form one thread.
        // That is why two threads are expected below.
        await Outlook.DeliverAsync(address, "RE: Order 66", (await admin.Client.Send(Post, "/api/emails/get-message", new { provider = "Outlook", accountId = emailAccountId, id = first })).Data().GetProperty("conversationId").GetString());

        (await admin.Client.Send(Post, "/api/emails/attach-deal", new { messageId = first, dealId = rows.Deal.Id, emailAccountId })).Data();
        // The list holds one entry per conversation. The reply appears under "threads", not as a
        // second entry.
        var listed = Assert.Single((await admin.Client.Send(Get, $"/api/emails/list-attached-messages/{rows.Deal.Id}?type=deal")).Data().EnumerateArray());
        Assert.Equal(("Order 66", 2), (listed.GetProperty("subject").GetString(), listed.GetProperty("threads").GetArrayLength()));
        (await admin.Client.Send(Post, "/api/emails/detach-deal", new { messageId = first, dealId = rows.Deal.Id, emailAccountId })).Data();
        // Detaching removes the row rather than leaving it without a deal.
        Assert.False(f.Db(db => db.EmailMessages.Any(m => m.DealId == rows.Deal.Id)));

        (await admin.Client.Send(Post, "/api/emails/attach-organization", new { messageId = first, organizationId = rows.Organization.Id, emailAccountId })).Data();
        Assert.Single((await admin.Client.Send(Get, $"/api/emails/list-attached-messages/{rows.Organization.Id}?type=organization")).Data().EnumerateArray());
        (await admin.Client.Send(Post, "/api/emails/detach-organization", new { messageId = first, organizationId = rows.Organization.Id, emailAccountId })).Data();
        (await admin.Client.Send(Post, "/api/emails/attach-contact", new { messageId = first, contactId = rows.Contact.Id, emailAccountId })).Data();
        Assert.Single((await admin.Client.Send(Get, $"/api/emails/list-attached-messages/{rows.Contact.Id}?type=contact")).Data().EnumerateArray());
        (await admin.Client.Send(Post, "/api/emails/detach-contact", new { messageId = first, contactId = rows.Contact.Id, emailAccountId })).Data();
        // Each attachment is its own row. After the three detaches, no row of the account is left.
        Assert.False(f.Db(db => db.EmailMessages.Any(m => m.EmailId == emailAccountId)));
    }

    [Fact]
    public async Task Suggestions_pipelines_and_messages_across_accounts_are_read()
    {
        var admin = await f.AdminAsync();
        // Two accounts of the same user, so that search with type 0 has more than one account to
        // cover.
        string one = Outlook.NewAddress(), two = Outlook.NewAddress();
        var oneId = await f.ConnectAsync(admin, one);
        var twoId = await f.ConnectAsync(admin, two);
        var rows = f.CrmRows(admin.UserId);
        await Outlook.DeliverAsync(one, "Renewal for Acme");
        await Outlook.DeliverAsync(two, "Acme renewal signed");
        // "Unrelated" does not contain the query, so neither search may return it.
        await Outlook.DeliverAsync(two, "Unrelated");

        var suggestions = (await admin.Client.Send(Get, "/api/emails/contact-suggestions")).Data();
        // Suggestions are the contact's and the organization's addresses from CrmRows. The
        // assertion also fixes their order.
        Assert.Equal(["ada@acme.test", "info@acme.test"], suggestions.EnumerateArray().Select(s => s.GetProperty("email").GetString()));
        var pipelines = (await admin.Client.Send(Get, "/api/emails/pipeline-list-with-boards")).Data();
        Assert.Equal(("New", rows.Pipeline.Id.ToString()), (pipelines[0].GetProperty("boards")[0].GetProperty("name").GetString(), pipelines[0].GetProperty("id").GetString()));

        // type 0 searches every account of the user. The match ignores case, since "renewal" must
        // find "Renewal for Acme".
        var all = (await admin.Client.Send(Post, "/api/emails/search-account-messages", new { query = "renewal", type = 0 })).Data();
        Assert.Equal(new[] { oneId, twoId }.Order(), all.EnumerateArray().Select(m => m.GetProperty("emailAccountId").GetGuid()).Order());
        // type 1 limits the search to accountIds, so only the second account's match is left.
        var selected = (await admin.Client.Send(Post, "/api/emails/search-account-messages", new { query = "renewal", type = 1, accountIds = new[] { twoId } })).Data();
        Assert.Equal("Acme renewal signed", Assert.Single(selected.EnumerateArray()).GetProperty("subject").GetString());
    }
}
