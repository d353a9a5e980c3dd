using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using obnora.Models;
using static obnora.Tests.Http;
using static obnora.Tests.Outlook.Outlook;
using static obnora.Tests.Analytics.UserAnalyticsTests;

namespace obnora.Tests.Analytics;

// The report worker looks for requested reports every second here.
public class ReportFactory : ObnoraFactory
{
    /// <summary>
    /// 0.016 minutes is about 0.96 seconds, so a requested report is picked up within a second or
    /// two.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("EmailAnalyticReportWorker:IntervalMinutes", "0.016");
    }
}

// api/email-analytics: figures from the CRM's stored messages (IMAP account) and from Microsoft Graph (an Outlook
// account connected through generate-access-token, with mails delivered to its mailbox on the Graph stand-in);
// reports requested, built by EmailAnalyticReportWorker, listed and downloaded.
public class EmailAnalyticsTests(ReportFactory f) : IClassFixture<ReportFactory>
{
    /// <summary>
    /// Yesterday to tomorrow: takes in today's messages and leaves out the 800-day-old one. With no
    /// accountId the figures cover every account. An unknown one yields zero.
    /// </summary>
    static object Range(Guid? account = null) => new { startDate = DateTime.Today.AddDays(-1), endDate = DateTime.Today.AddDays(1), accountId = account };

    /// <summary>
    /// Fails with the route, status and body, so a broken route is named in the test output.
    /// </summary>
    static async Task<JsonElement> Data(Signed s, string route, object body)
    {
        var (status, json) = await s.Client.Send(Post, "/api/email-analytics/" + route, body);
        Assert.True(status == 200, $"{route}: {status} {json}");
        return json.GetProperty("data");
    }

    // An IMAP account whose stored messages are: Cara wrote and was answered, Bob wrote (closed), Cara wrote two years ago.
    static async Task<(AnalyticsSeed, Email)> StoredMail(ObnoraFactory f)
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        var account = new Email { UserEmail = "desk@obnora.test", EmailServiceProvider = "IMAP", UserId = s.Admin.UserId, IsConnected = true };
        // Ages are in minutes: 60 * 24 * 800 is 800 days, outside every Range().
        EmailMessage M(string id, string from, string to, bool sent, int minutesAgo) => new()
        { MessageId = id, From = from, To = to, IsSent = sent, EmailId = account.Id, CreatedAt = DateTime.UtcNow.AddMinutes(-minutesAgo) };
        var cara = M("m1", "cara@acme.test", account.UserEmail, false, 60);
        cara.DealId = s.Alpha;
        // The contact and organization ids match no rows. associated-accounts is still expected to
        // count one of each.
        cara.ContactId = Guid.NewGuid();
        var bob = M("m3", "bob@acme.test", account.UserEmail, false, 20);
        bob.OrganizationId = Guid.NewGuid();
        f.Db(db =>
        {
            db.Emails.Add(account);
            db.EmailMessages.AddRange(cara, M("m2", account.UserEmail, "cara@acme.test", true, 30), bob, M("m0", "cara@acme.test", account.UserEmail, false, 60 * 24 * 800));
            // Closing m3 leaves Cara's m1 as the one open message: open 1, closed 1.
            db.ClosedMessages.Add(new ClosedMessage { MessageId = "m3", IsClosed = true, EmailId = account.Id });
            return db.SaveChanges();
        });
        return (s, account);
    }

    [Fact]
    public async Task Email_analytics_routes_count_the_stored_messages_of_the_accounts()
    {
        var (s, account) = await StoredMail(f);
        var admin = s.Admin;
        var (status, accounts) = await admin.Client.Send(Get, "/api/email-analytics/accounts");
        Assert.Equal(200, status);
        Assert.Equal(["desk@obnora.test"], Names(accounts.GetProperty("data"), "email"));
        var counts = await Data(admin, "counts", Range());
        // m1, m2 and m3 fall in the range: received 2 (m1, m3), sent 1 (m2). m0 is too old.
        Assert.Equal((3, 2, 1), (counts.GetProperty("totalEmails").GetInt32(), counts.GetProperty("receivedEmails").GetInt32(), counts.GetProperty("sentEmails").GetInt32()));
        Assert.Equal(0, (await Data(admin, "counts", Range(Guid.NewGuid()))).GetProperty("totalEmails").GetInt32());
        var openClosed = await Data(admin, "open-closed-kpis", Range());
        Assert.Equal((1, 1), (openClosed.GetProperty("opened").GetInt32(), openClosed.GetProperty("closed").GetInt32()));
        var responded = await Data(admin, "responded-not-responded-kpis", Range());
        // Cara's m1 was answered by m2, and Bob's m3 never was.
        Assert.Equal((1, 1), (responded.GetProperty("responded").GetInt32(), responded.GetProperty("notResponded").GetInt32()));
        var analysis = await Data(admin, "email-analysis", Range());
        Assert.Equal(3, analysis.GetProperty("categories").GetArrayLength());
        Assert.Equal((2.0, 1.0), (Numbers(analysis.GetProperty("received")).Sum(), Numbers(analysis.GetProperty("sent")).Sum()));
        var associated = await Data(admin, "associated-accounts", Range());
        Assert.Equal((1, 1, 1), (associated.GetProperty("deals").GetInt32(), associated.GetProperty("contacts").GetInt32(), associated.GetProperty("organizations").GetInt32()));
        var top = await Data(admin, "interactions", Range());
        // Cara counts twice, as sender of m1 and recipient of m2. Bob's order behind her is not
        // asserted.
        Assert.Equal(("cara@acme.test", 2), (top[0].GetProperty("email").GetString(), top[0].GetProperty("count").GetInt32()));
        Assert.Equal(["bob@acme.test", "cara@acme.test"], Names(top, "email").Order().ToArray());
    }

    [Fact]
    public async Task A_requested_report_is_built_by_the_worker_from_graph_listed_and_downloaded()
    {
        var (s, imap) = await StoredMail(f);
        var address = NewAddress();
        var outlook = await f.ConnectAsync(s.Admin, address);
        // Both mails reach the Graph mailbox unread, which gives received 2 and unread 2.
        foreach (var from in new[] { "cara@acme.test", "bob@acme.test" }) await DeliverAsync(address, "Hi", from: from);

        var counts = await Data(s.Admin, "counts", Range(outlook));
        Assert.Equal((2, 2), (counts.GetProperty("receivedEmails").GetInt32(), counts.GetProperty("unreadEmails").GetInt32()));

        var (status, body) = await s.Admin.Client.Send(Post, "/api/email-analytics/generate-reports",
            new { accountIds = new[] { outlook, imap.Id }, filtersBy = new[] { "totalEmail", "unread", "replied", "notReplied", "avgResponseTime" }, startDate = DateTime.Today.AddDays(-1), endDate = DateTime.Today.AddDays(1) });
        Assert.Equal(200, status);
        var id = body.GetProperty("data").GetProperty("id").GetGuid();
        // The report is not built yet at this point, so downloading it answers 400.
        Assert.Equal(400, (await s.Admin.Client.Send(Get, $"/api/email-analytics/download-generated-reports/{id}")).Status);
        // Polls every 200 ms for at most 100 rounds, about 20 seconds, until the worker marks the
        // report generated.
        for (var i = 0; i < 100 && !f.Db(db => db.RequestedReports.Any(r => r.Id == id && r.IsReportGenerated)); i++) await Task.Delay(200);

        var listed = (await s.Admin.Client.Send(Get, "/api/email-analytics/get-generated-reports")).Body.GetProperty("data")[0];
        Assert.Equal((id, true), (listed.GetProperty("id").GetGuid(), listed.GetProperty("isReportGenerated").GetBoolean()));
        (status, body) = await s.Admin.Client.Send(Get, $"/api/email-analytics/download-generated-reports/{id}");
        Assert.Equal(200, status);
        // Single: both accounts were asked for, yet exactly one row, the Outlook one, is expected.
        var row = body.GetProperty("data").GetProperty("accounts").EnumerateArray().Single();
        // Counts come back as strings. Nobody answered either mail: replied 0, not replied 2.
        Assert.Equal((address, "2", "2", "0", "2"), (row.GetProperty("accountEmail").GetString(), row.GetProperty("totalEmailCount").GetString(),
            row.GetProperty("unreadCount").GetString(), row.GetProperty("repliedCount").GetString(), row.GetProperty("notRepliedCount").GetString()));
        // "read" was not among filtersBy, so its count is null, not zero.
        Assert.Equal(JsonValueKind.Null, row.GetProperty("readCount").ValueKind);
        // An id that was never requested answers 404, unlike the 400 of one still being built.
        Assert.Equal(404, (await s.Admin.Client.Send(Get, $"/api/email-analytics/download-generated-reports/{Guid.NewGuid()}")).Status);
    }

    [Fact]
    public async Task The_worker_counts_a_thread_the_user_answered_as_responded_and_a_waiting_one_not()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        var address = NewAddress();
        var outlook = await f.ConnectAsync(s.Admin, address);
        // Both mails share this conversation id, so the reply sent from the mailbox's own address
        // answers Cara's "Quote".
        var conversation = "AAQk" + Guid.NewGuid().ToString("N");
        await DeliverAsync(address, "Quote", conversation, from: "cara@acme.test");
        await DeliverAsync(address, "RE: Quote", conversation, from: address);
        await DeliverAsync(address, "Hi", from: "bob@acme.test");

        var (status, body) = await s.Admin.Client.Send(Post, "/api/email-analytics/generate-reports",
            new { accountIds = new[] { outlook }, filtersBy = new[] { "responded", "notResponded" }, startDate = DateTime.Today.AddDays(-1), endDate = DateTime.Today.AddDays(1) });
        Assert.Equal(200, status);
        var id = body.GetProperty("data").GetProperty("id").GetGuid();
        for (var i = 0; i < 100 && !f.Db(db => db.RequestedReports.Any(r => r.Id == id && r.IsReportGenerated)); i++) await Task.Delay(200);
        var row = (await s.Admin.Client.Send(Get, $"/api/email-analytics/download-generated-reports/{id}")).Body.GetProperty("data").GetProperty("accounts")[0];
        // The answered "Quote" thread gives responded 1. Bob's waiting "Hi" is expected to leave
        // notResponded at 0.
        Assert.Equal(("1", "0"), (row.GetProperty("respondedCount").GetString(), row.GetProperty("notRespondedCount").GetString()));
    }
}
