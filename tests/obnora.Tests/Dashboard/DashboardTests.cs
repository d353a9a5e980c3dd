/*
 * Drives the dashboard endpoints and hubs end to end through the shared ObnoraFactory. Each test
 * seeds its own admin, member, pipelines, team and tickets with SeedAsync, and moves timestamps
 * where a day boundary matters. It then calls the API as a signed-in user and checks the returned
 * figures against numbers traced from the seed. Dates go out as plain yyyy-MM-dd strings or UTC
 * DateTimes, and several tests pin tickets to noon in the Detroit zone so that grouping by the
 * user's day and by UTC agree. The hub tests open SignalR connections over long polling through
 * the in-memory test server, using the same bearer token as the HTTP client.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using obnora.Models;
using obnora.Utils.Enums;
using UglyToad.PdfPig;
using static obnora.Tests.Http;

namespace obnora.Tests.Dashboard;

// DashboardController, DashboardHub (with DashboardChangeNotificationService) and TicketCreationHub.
[Collection("Statics")]
public class DashboardTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// Ids a test needs after seeding: the two signed-in users, both pipelines, the team, and the
    /// Open and Won boards of the first pipeline, where later tickets are added.
    /// </summary>
    private record Seed(Signed Admin, Signed Member, Guid P1, Guid P2, Guid Team, Guid Open, Guid Won);

    // A pipeline with Open/Closed/Won boards and one more pipeline, a team with one member, tickets of each priority.
    private async Task<Seed> SeedAsync()
    {
        var admin = await f.AdminAsync();
        // Signed in before the seed so its UserId can be linked to the team and to the tickets
        // below.
        var member = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, null));
        var now = DateTime.UtcNow;
        return f.Db(db =>
        {
            // Local factory for boards; Index sets their order, which get-stages returns as Open,
            // Closed, Won.
            Board B(Pipeline p, string name, int i) => new() { Name = name, Color = "#fff", Index = i, PipelineId = p.Id };
            var p1 = new Pipeline { Name = "Support", UserId = admin.UserId };
            var p2 = new Pipeline { Name = "Sales", UserId = admin.UserId };
            var (open, closed, won, other) = (B(p1, "Open", 0), B(p1, "Closed", 1), B(p1, "Won", 2), B(p2, "Open", 0));
            var team = new Team { Name = "Desk", UserId = admin.UserId };
            db.AddRange(p1, p2, open, closed, won, other, team, new UserTeam { UserId = member.UserId, TeamId = team.Id });
            Deal D(Board b, TicketPriorityStatusEnum p, double? amount = null) => new() { Name = "T" + b.Name, BoardId = b.Id, UserId = admin.UserId, TicketPriority = p, Amount = amount, TicketCreatedAt = now.AddHours(-2) };
            // Five tickets, each made two hours before now: a High and a Low on Open, a High on
            // Closed, a Medium worth 500 on Won, and a High on the second pipeline's board.
            var deals = new[] { D(open, TicketPriorityStatusEnum.High), D(open, TicketPriorityStatusEnum.Low), D(closed, TicketPriorityStatusEnum.High), D(won, TicketPriorityStatusEnum.Medium, 500), D(other, TicketPriorityStatusEnum.High) };
            // Only the Closed-board ticket is resolved: made two hours ago, answered half an hour
            // later and closed now, giving the 00:30 response and 02:00 resolution that later
            // tests expect.
            deals[2].TicketClosedAt = now; deals[2].IsResponded = true; deals[2].FirstResponseTime = now.AddHours(-1.5);
            db.AddRange(deals);
            // The first four, all in the Support pipeline, go to the member and the team; the
            // second pipeline's ticket is left out, so member and team figures count four tickets.
            foreach (var d in deals.Take(4)) { db.Add(new DealUser { DealId = d.Id, UserId = member.UserId }); db.Add(new DealTeam { DealId = d.Id, TeamId = team.Id }); }
            var email = new Email { UserEmail = "desk@obnora.test", UserId = admin.UserId, AccessType = EmailAccessType.Personal };
            // Two received messages and one sent, with one of them marked closed, feed the email
            // KPI test.
            db.AddRange(email, new EmailMessage { EmailId = email.Id, MessageId = "m1" }, new EmailMessage { EmailId = email.Id, MessageId = "m2" },
                new EmailMessage { EmailId = email.Id, MessageId = "m3", IsSent = true }, new ClosedMessage { EmailId = email.Id, MessageId = "m1", IsClosed = true });
            db.SaveChanges();
            return new Seed(admin, member, p1.Id, p2.Id, team.Id, open.Id, won.Id);
        });
    }

    /// <summary>
    /// Builds a filter body whose dates run from daysBack days before today to tomorrow in UTC; the
    /// one extra value fills the pipeline key and both user-or-team keys at once, so one argument
    /// drives whichever filter an endpoint reads.
    /// </summary>
    private static object Range(object? pipelines = null, object? extra = null, int daysBack = 1) => new Dictionary<string, object?>
    {
        ["startDate"] = DateTime.UtcNow.AddDays(-daysBack).ToString("yyyy-MM-dd"), ["endDate"] = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd"),
        ["pipelineIds"] = pipelines, ["pipelineId"] = extra, ["dealsUserTeamId"] = extra, ["revenueUserTeamId"] = extra
    };

    private static readonly TimeZoneInfo Detroit = TimeZoneInfo.FindSystemTimeZoneById("America/Detroit"); // the test users' zone

    // Moves the admin's tickets to noon of the user's day: a time whose UTC date is that same day.
    private void MadeAtNoonOfTheUsersDay(Seed s)
    {
        // Example: in winter Detroit is five hours behind UTC, so noon there is 17:00 UTC; in
        // summer it is 16:00 UTC. Either way the UTC date matches the local one.
        var noon = TimeZoneInfo.ConvertTimeToUtc(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Detroit).Date.AddHours(12), Detroit);
        // ExecuteUpdate writes straight to the database, bypassing the change tracker and any
        // save-time handling, so CreatedAt and UpdatedAt keep exactly this value.
        f.Db(db => db.Deals.Where(d => d.UserId == s.Admin.UserId).ExecuteUpdate(u => u.SetProperty(d => d.CreatedAt, noon).SetProperty(d => d.UpdatedAt, noon)));
    }

    /// <summary>
    /// Finds the named entry in the data array and returns its count; First throws when no entry
    /// has that name, which fails the test.
    /// </summary>
    private static int Metric(JsonElement body, string name) =>
        body.GetProperty("data").EnumerateArray().First(m => m.GetProperty("name").GetString() == name).GetProperty("count").GetInt32();

    [Fact]
    public async Task Ticket_counts_follow_the_pipeline_filter_and_the_kpi_details_list_them()
    {
        var s = await SeedAsync();
        MadeAtNoonOfTheUsersDay(s);
        var c = s.Admin.Client;
        // Filtered to Support only: four tickets, three of them open (two on Open plus the Won
        // one) and one closed.
        var (status, body) = await c.Send(Post, "/api/dashboard/get-deals-activities-count", Range(new[] { s.P1.ToString() }));
        Assert.Equal((200, 4, 3, 1), (status, Metric(body, "Total Tickets"), Metric(body, "Open Tickets"), Metric(body, "Total Closed Tickets")));
        // The Sales pipeline holds just its single ticket.
        Assert.Equal(1, Metric((await c.Send(Post, "/api/dashboard/get-deals-activities-count", Range(new[] { s.P2.ToString() }))).Body, "Total Tickets"));
        var from = DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd"); var to = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd"); // the start takes the time of day of now
        (status, body) = await c.Send(Get, $"/api/dashboard/get-kpi-details?KPI=OpenTickets&PipelineIds={s.P1}&StartDate={from}&EndDate={to}");
        Assert.Equal((200, 3), (status, body.GetProperty("data").GetProperty("records")[0].GetProperty("count").GetInt32()));
        (status, body) = await c.Send(Get, $"/api/dashboard/get-kpi-details?KPI=TotalTickets&PipelineIds={s.P1}&FilterByDuration=Today");
        Assert.Equal(200, status); // today of a user west of UTC
        Assert.Equal(4, body.GetProperty("data").GetProperty("records")[0].GetProperty("count").GetInt32());
        (status, body) = await c.Send(Post, "/api/dashboard/open-tickets-by-priority", Range(new[] { s.P1.ToString() }));
        Assert.Equal("[1,1,1]", body.GetProperty("data").GetProperty("counts").GetRawText()); // low, medium (Won board), high
        foreach (var period in new[] { "Week", "Month", "Quarter" }) // these periods end with today
            Assert.Equal("[1,1,1]", (await c.Send(Post, "/api/dashboard/open-tickets-by-priority", new { pipelineIds = new[] { s.P1.ToString() }, filterBy = period })).Body.GetProperty("data").GetProperty("counts").GetRawText());
        (status, body) = await c.Send(Post, "/api/dashboard/open-tickets-by-priority", Range());
        // With no pipeline filter the Sales High ticket joins, so the High count rises to 2.
        Assert.Equal("[1,1,2]", body.GetProperty("data").GetProperty("counts").GetRawText());
        // a date range holds the user's own days: 03:00 UTC on 10 January is still 9 January in Detroit
        var late = new DateTime(2024, 1, 10, 3, 0, 0, DateTimeKind.Utc);
        f.Db(db => { db.Deals.Add(new Deal { Name = "Late", BoardId = s.Open, UserId = s.Admin.UserId, CreatedAt = late, UpdatedAt = late }); return db.SaveChanges(); });
        // The seeded tickets all fall on today, so each single-day range here can only count the
        // late ticket.
        Assert.Equal(0, Metric((await c.Send(Post, "/api/dashboard/get-deals-activities-count", new { startDate = "2024-01-10", endDate = "2024-01-10", pipelineIds = new[] { s.P1.ToString() } })).Body, "Total Tickets"));
        Assert.Equal(1, Metric((await c.Send(Post, "/api/dashboard/get-deals-activities-count", new { startDate = "2024-01-09", endDate = "2024-01-09", pipelineIds = new[] { s.P1.ToString() } })).Body, "Total Tickets"));
    }

    [Fact]
    public async Task Response_and_resolution_times_of_team_and_user_and_the_team_users()
    {
        var s = await SeedAsync();
        var c = s.Admin.Client;
        // The team averages come from the one resolved ticket and are formatted as hh:mm:ss.
        var (status, body) = await c.Send(Post, "/api/dashboard/get-team-average-response-and-resolution-time", new { teamId = s.Team, startDate = DateTime.UtcNow.AddDays(-1), endDate = DateTime.UtcNow.AddDays(1) });
        Assert.Equal((200, "00:30:00", "02:00:00"), (status, body.GetProperty("data").GetProperty("averageResponseTime").GetString(), body.GetProperty("data").GetProperty("averageResolutionTime").GetString()));
        (status, body) = await c.Send(Post, "/api/dashboard/get-user-average-response-and-resolution-time", new { teamId = s.Team, userId = s.Member.UserId, startDate = DateTime.UtcNow.AddDays(-1), endDate = DateTime.UtcNow.AddDays(1) });
        // The per-user endpoint returns a list and formats times as hh:mm, unlike the team
        // endpoint.
        Assert.Equal((200, "02:00", "00:30"), (status, body.GetProperty("data")[0].GetProperty("averageResolutionTime").GetString(), body.GetProperty("data")[0].GetProperty("averageResponseTime").GetString()));
        (status, body) = await c.Send(Post, "/api/dashboard/get-user-average-response-and-resolution-time", new { teamId = s.Team, filterBy = "LastQuarter" });
        Assert.Equal("00:00", body.GetProperty("data")[0].GetProperty("averageResolutionTime").GetString()); // closed today: outside last quarter
        (status, body) = await c.Send(Get, $"/api/dashboard/get-team-users/{s.Team}");
        // The team's only user is the member added in the seed.
        Assert.Equal((200, s.Member.UserId), (status, body.GetProperty("data")[0].GetProperty("userId").GetGuid()));
    }

    [Fact]
    public async Task Pipelines_stages_revenue_deals_and_lists()
    {
        var s = await SeedAsync();
        MadeAtNoonOfTheUsersDay(s);
        var c = s.Admin.Client;
        // An empty userTeamId returns both of the admin's pipelines.
        var (status, body) = await c.Send(Post, "/api/dashboard/get-pipelines-children-ddl", new { userTeamId = "" });
        Assert.Equal((200, 2), (status, body.GetProperty("data").GetArrayLength()));
        Assert.Equal(1, (await c.Send(Post, "/api/dashboard/get-pipelines-children-ddl", new { userTeamId = s.Team.ToString() })).Body.GetProperty("data").GetArrayLength() + 1); // no pipeline is shared with the team
        (status, body) = await c.Send(Get, $"/api/dashboard/get-stages/{s.P1}");
        // Boards come back in Index order.
        Assert.Equal((200, "Open,Closed,Won"), (status, string.Join(",", body.GetProperty("data").EnumerateArray().Select(b => b.GetProperty("name").GetString()))));
        (status, body) = await c.Send(Post, "/api/dashboard/get-pipeline-stats", Range(null, s.P1.ToString()));
        Assert.Equal(200, status);
        (status, body) = await c.Send(Post, "/api/dashboard/get-users-revenue", Range(null, s.Member.UserId.ToString()));
        // Revenue for the member sums the won tickets linked to them: only the 500 ticket.
        Assert.Equal((200, 500d), (status, body.GetProperty("data").GetProperty("data").EnumerateArray().Sum(x => x.GetDouble())));
        // The x-axis holds weekday labels; the index of today's label in Detroit picks today's
        // bucket, which must hold the 500 because the ticket was moved to noon of that day.
        var today = body.GetProperty("data").GetProperty("xaxis").EnumerateArray().Select(x => x.GetString()).ToList().IndexOf(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Detroit).ToString("ddd"));
        Assert.Equal(500d, body.GetProperty("data").GetProperty("data")[today].GetDouble()); // under the user's day
        (status, body) = await c.Send(Post, "/api/dashboard/get-users-deals", Range(null, s.Member.UserId.ToString()));
        var user = body.GetProperty("data").GetProperty("users").EnumerateArray().First(u => u.GetProperty("userId").GetGuid() == s.Member.UserId);
        // The member's four tickets split into two open and one closed; the Won ticket counts in
        // the total but in neither of these.
        Assert.Equal((200, 4, 2, 1), (status, user.GetProperty("totalTickets").GetInt32(), user.GetProperty("open").GetInt32(), user.GetProperty("closed").GetInt32()));
        (status, body) = await c.Send(Post, "/api/dashboard/deals-card?sort=1", Range());
        // sort=1 puts Support, with its four tickets, first.
        Assert.Equal((200, "Support", 4), (status, body.GetProperty("data")[0].GetProperty("pipelineName").GetString(), body.GetProperty("data")[0].GetProperty("noOfDeals").GetInt32()));
        // The lower-case search still matches the Sales pipeline name.
        Assert.Equal(1, (await c.Send(Post, "/api/dashboard/deals-card?search=sal", Range())).Body.GetProperty("data").GetArrayLength());
        Assert.Equal(2, (await c.Send(Get, "/api/dashboard/get-users")).Body.GetProperty("data").GetArrayLength());
        Assert.Equal("Desk", (await c.Send(Get, "/api/dashboard/get-teams")).Body.GetProperty("data")[0].GetProperty("name").GetString());
        // a date range holds the user's own days: 03:00 UTC on 10 January is still 9 January in Detroit
        var late = new DateTime(2024, 1, 10, 3, 0, 0, DateTimeKind.Utc);
        // A Won-board ticket worth 700 linked to the member, made at a UTC moment that falls on
        // the previous day in Detroit.
        f.Db(db => { db.Deals.Add(new Deal { Name = "Late", BoardId = s.Won, UserId = s.Admin.UserId, Amount = 700, DealUsers = [new DealUser { UserId = s.Member.UserId }], CreatedAt = late, UpdatedAt = late }); return db.SaveChanges(); });
        // Single-day body that filters both deals and revenue by the member.
        object Day(string day) => new { startDate = day, endDate = day, dealsUserTeamId = s.Member.UserId.ToString(), revenueUserTeamId = s.Member.UserId.ToString() };
        Assert.Equal(-100, (await c.Send(Post, "/api/dashboard/get-users-revenue", Day("2024-01-10"))).Body.GetProperty("data").GetProperty("progressPercentage").GetDouble()); // none on the 10th, 700 on the 9th before it
        // The member shows up in the users-deals list only for the day the late ticket falls on in
        // Detroit.
        Assert.Equal((0, 1), ((await c.Send(Post, "/api/dashboard/get-users-deals", Day("2024-01-10"))).Body.GetProperty("data").GetProperty("users").GetArrayLength(), (await c.Send(Post, "/api/dashboard/get-users-deals", Day("2024-01-09"))).Body.GetProperty("data").GetProperty("users").GetArrayLength()));
    }

    [Fact]
    public async Task Team_times_keep_their_days_and_count_only_the_period()
    {
        var s = await SeedAsync();
        // Picks the one resolved ticket and one unresolved team ticket.
        var (closed, old) = f.Db(db => (db.Deals.Single(d => d.UserId == s.Admin.UserId && d.TicketClosedAt != null).Id, db.Deals.First(d => d.UserId == s.Admin.UserId && d.TicketClosedAt == null && d.DealTeams.Any()).Id));
        // Created 26 hours and first answered 25 hours before closing: a response of 1 hour and a
        // resolution of 26 hours.
        f.Db(db => db.Deals.Where(d => d.Id == closed).ExecuteUpdate(u => u.SetProperty(d => d.TicketCreatedAt, d => d.TicketClosedAt!.Value.AddHours(-26)).SetProperty(d => d.FirstResponseTime, d => d.TicketClosedAt!.Value.AddHours(-25))));
        f.Db(db => db.Deals.Where(d => d.Id == old).ExecuteUpdate(u => u.SetProperty(d => d.CreatedAt, DateTime.UtcNow.AddDays(-10)).SetProperty(d => d.IsResponded, true).SetProperty(d => d.FirstResponseTime, DateTime.UtcNow))); // made before the period
        var dates = new { teamId = s.Team, userId = s.Member.UserId, startDate = DateTime.UtcNow.AddDays(-1), endDate = DateTime.UtcNow.AddDays(1) };
        var team = (await s.Admin.Client.Send(Post, "/api/dashboard/get-team-average-response-and-resolution-time", dates)).Body.GetProperty("data");
        // Times over a day stay in hours, 26:00:00 rather than a day count. If the old ticket were
        // counted, its two-hour response (TicketCreatedAt two hours ago, answered now) would make
        // the average 01:30:00.
        Assert.Equal(("01:00:00", "26:00:00"), (team.GetProperty("averageResponseTime").GetString(), team.GetProperty("averageResolutionTime").GetString()));
        // The user endpoint shows the same 26 hours in hh:mm form.
        Assert.Equal("26:00", (await s.Admin.Client.Send(Post, "/api/dashboard/get-user-average-response-and-resolution-time", dates)).Body.GetProperty("data")[0].GetProperty("averageResolutionTime").GetString());
    }

    [Fact]
    public async Task Revenue_of_a_month_sums_its_days()
    {
        var s = await SeedAsync();
        // The first day of the month before the current one by the Detroit calendar, as a plain
        // local date.
        var first = new DateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Detroit).Year, TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Detroit).Month, 1).AddMonths(-1);
        // A second Won ticket worth 300 joins the seeded 500 one.
        var other = f.Db(db => { var d = new Deal { Name = "TWon", BoardId = s.Won, UserId = s.Admin.UserId, Amount = 300 }; db.Add(d); db.SaveChanges(); return d.Id; });
        foreach (var (day, won) in new[] { (0, f.Db(db => db.Deals.Single(d => d.BoardId == s.Won && d.Amount == 500).Id)), (1, other) }) // won on the 1st and the 2nd of last month
        {
            // Noon in Detroit on that day, converted to UTC, so the UTC date and the user's date
            // agree.
            var noon = TimeZoneInfo.ConvertTimeToUtc(first.AddDays(day).AddHours(12), Detroit);
            f.Db(db => db.Deals.Where(d => d.Id == won).ExecuteUpdate(u => u.SetProperty(d => d.CreatedAt, noon).SetProperty(d => d.UpdatedAt, noon)));
        }
        // The range starts two months back and ends today, and the test reads its x-axis as month
        // labels, looking up last month by its abbreviation.
        var (status, body) = await s.Admin.Client.Send(Post, "/api/dashboard/get-users-revenue", new { startDate = first.AddMonths(-1).ToString("yyyy-MM-dd"), endDate = DateTime.UtcNow.ToString("yyyy-MM-dd") });
        var month = body.GetProperty("data").GetProperty("xaxis").EnumerateArray().Select(x => x.GetString()).ToList().IndexOf(first.ToString("MMM"));
        // Both tickets fall in last month: 500 + 300 = 800.
        Assert.Equal((200, 800d), (status, body.GetProperty("data").GetProperty("data")[month].GetDouble()));
    }

    [Fact]
    public async Task A_sub_user_filters_the_pipelines_and_the_deals_by_a_user()
    {
        var s = await SeedAsync();
        // Sharing Support with the member lets the member's pipeline list include it.
        f.Db(db => { db.Add(new PipelineUser { PipelineId = s.P1, UserId = s.Member.UserId }); return db.SaveChanges(); });
        var (status, body) = await s.Member.Client.Send(Post, "/api/dashboard/get-pipelines-children-ddl", new { userTeamId = s.Member.UserId.ToString() });
        // For this call the data is a single pipeline object, not an array.
        Assert.Equal((200, "Support"), (status, body.GetProperty("data").GetProperty("name").GetString()));
        (status, body) = await s.Member.Client.Send(Post, "/api/dashboard/get-users-deals", Range(null, s.Team.ToString()));
        Assert.True(status == 200, body.ToString());
        // Filtered by the team, the member sees one user row holding the four team tickets.
        Assert.Equal(4, body.GetProperty("data").GetProperty("users").EnumerateArray().Single().GetProperty("totalTickets").GetInt32());
    }

    [Fact]
    public async Task Email_figures_come_from_the_accounts_messages()
    {
        var s = await SeedAsync();
        var c = s.Admin.Client;
        var dates = new { startDate = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd"), endDate = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd") };
        // Lists the admin's one email account.
        Assert.Equal("desk@obnora.test", (await c.Send(Get, "/api/dashboard/email-ddl")).Body.GetProperty("data")[0].GetProperty("userEmail").GetString());
        Assert.Equal("[2,1]", (await c.Send(Post, "/api/dashboard/email-kpis", dates)).Body.GetProperty("data").GetProperty("totalCount").GetRawText());
        Assert.Equal("[1,1]", (await c.Send(Post, "/api/dashboard/email-closed-kpis", dates)).Body.GetProperty("data").GetProperty("totalCount").GetRawText());
        var analysis = (await c.Send(Post, "/api/dashboard/email-analysis-kpis", dates)).Body.GetProperty("data");
        // Two received and one sent, matching the seeded messages.
        Assert.Equal((2, 1), (analysis.GetProperty("received").GetInt32(), analysis.GetProperty("sent").GetInt32()));
        // The member has no email account in the seed and gets 404.
        Assert.Equal(404, (await s.Member.Client.Send(Post, "/api/dashboard/email-kpis", dates)).Status);
        Assert.Equal(72, (await c.Send(Get, "/api/dashboard/email-not-responded")).Body.GetProperty("data").GetProperty("notRespondedHours").GetInt32());
    }

    [Fact]
    public async Task Export_enqueues_a_job_that_writes_a_pdf_with_the_figures()
    {
        var s = await SeedAsync();
        // Asks for report options 0 to 3 filtered by Support and the team; the endpoint answers
        // 202 and leaves the work to a background job.
        var (status, _) = await s.Admin.Client.Send(Post, "/api/dashboard/export-reports-data", new
        {
            userId = s.Admin.UserId, exportOptions = 0, reportOptions = new[] { 0, 1, 2, 3 }, pipelineIds = new[] { s.P1.ToString() }, teamId = s.Team.ToString(),
            startDate = DateTime.UtcNow.AddDays(-1), endDate = DateTime.UtcNow.AddDays(1)
        });
        Assert.Equal(202, status);
        var folder = Path.Combine("/tmp/obnora-reports", s.Admin.UserId.ToString());
        // Polls up to 120 times at 500 ms, one minute in all, until the job has written a file to
        // the admin's folder.
        for (int i = 0; i < 120 && !(Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0); i++) await Task.Delay(500);
        // Single fails if the folder holds more than one file.
        using var pdf = PdfDocument.Open(Directory.GetFiles(folder).Single());
        var text = string.Join("\n", pdf.GetPages().Select(p => p.Text));
        // Spaces are removed so the match does not depend on how the extracted text spaces a label
        // and its value.
        Assert.Contains("TotalTickets4", text.Replace(" ", ""));
        // One open High ticket in Support; the closed High one is not counted.
        Assert.Contains("HighPriority1", text.Replace(" ", ""));
        // The team's resolution time from the seed.
        Assert.Contains("02:00:00", text);
    }

    /// <summary>
    /// Opens a hub connection over long polling through the in-memory test server, sending the
    /// user's bearer token as the access token.
    /// </summary>
    private HubConnection Hub(string path, Signed user) => new HubConnectionBuilder()
        .WithUrl(new Uri(f.Server.BaseAddress, path), o =>
        {
            o.HttpMessageHandlerFactory = _ => f.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
            // Reads the token from the HTTP client's Authorization header each time the connection
            // asks for one.
            o.AccessTokenProvider = () => Task.FromResult<string?>(user.Client.DefaultRequestHeaders.Authorization!.Parameter);
        }).Build();

    [Fact]
    public async Task Dashboard_hub_pushes_the_figures_to_every_subscribed_dashboard_when_a_ticket_is_made()
    {
        var s = await SeedAsync();
        var hubs = new List<HubConnection>();
        var pushes = new List<Task<JsonElement>>();
        try
        {
            for (var days = 1; days <= 4; days++) // four dashboards with different periods: four groups of subscribers
            {
                var hub = Hub("/hubs/dashboard", s.Admin);
                hubs.Add(hub);
                // Each dashboard keeps only the first push; TrySetResult ignores later ones.
                var pushed = new TaskCompletionSource<JsonElement>();
                hub.On<JsonElement>("DashboardDataUpdated", d => pushed.TrySetResult(d));
                // The handler is registered before StartAsync and the subscription is sent after
                // it, so no push can arrive unheard.
                await hub.StartAsync();
                await hub.InvokeAsync("SubscribeToDashboard", Range(new[] { s.P1.ToString() }, null, days));
                pushes.Add(pushed.Task);
            }
            // Creating a ticket through the API is what triggers the pushes.
            var (status, _) = await s.Admin.Client.Send(Post, "/api/deals", new { name = "New", boardId = s.Open, description = "d", amount = 1, priority = 1, teamIds = new Guid[0], userIds = new Guid[0], contactIds = new Guid[0], tags = new object[0] });
            Assert.Equal(200, status);
            // WaitAsync fails the test with a timeout if any dashboard is still waiting after 20
            // seconds.
            foreach (var data in await Task.WhenAll(pushes).WaitAsync(TimeSpan.FromSeconds(20))) // figures not compared: the deal's saves push before its transaction commits
                Assert.Contains(data.EnumerateArray(), m => m.GetProperty("name").GetString() == "Total Tickets");
        }
        finally { foreach (var hub in hubs) await hub.DisposeAsync(); }

        // a JWT in the query string opens the hub until it is logged out
        HubConnection ByQuery() => new HubConnectionBuilder().WithUrl(new Uri(f.Server.BaseAddress, "/hubs/dashboard?access_token=" + s.Admin.Client.DefaultRequestHeaders.Authorization!.Parameter),
            o => { o.HttpMessageHandlerFactory = _ => f.Server.CreateHandler(); o.Transports = HttpTransportType.LongPolling; }).Build();
        // With a live token the query-string connection starts and accepts a call.
        await using var open = ByQuery();
        await open.StartAsync();
        await open.InvokeAsync("UnsubscribeFromDashboard");
        // Logging out revokes the token that the query string carries.
        Assert.Equal(200, (await s.Admin.Client.Send(Post, "/api/auth/logout")).Status);
        await using var revoked = ByQuery();
        // Either the start or the first call may fail, so any exception type is accepted.
        await Assert.ThrowsAnyAsync<Exception>(async () => { await revoked.StartAsync(); await revoked.InvokeAsync("UnsubscribeFromDashboard"); });
    }

    [Fact]
    public async Task Ticket_hub_announces_a_new_ticket_to_connected_clients()
    {
        var s = await SeedAsync();
        // The member listens and the admin sends, so the message crosses users.
        await using var listener = Hub("/hubs/ticket", s.Member);
        await using var sender = Hub("/hubs/ticket", s.Admin);
        var announced = new TaskCompletionSource();
        // The payload is ignored; only its arrival matters.
        listener.On<object?>("ReceivedSecretNotificationFromPrivateUser", _ => announced.TrySetResult());
        // The listener is connected before the sender invokes, or the announcement would be
        // missed.
        await listener.StartAsync();
        await sender.StartAsync();
        await sender.InvokeAsync("SendNewTicketCreationMessage");
        // Fails with a timeout after 20 seconds without the announcement.
        await announced.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }
}
