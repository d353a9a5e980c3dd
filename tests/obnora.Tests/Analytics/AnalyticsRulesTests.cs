/*
 * Integration tests post analytics requests as the seeded admin and check status codes, messages
 * and totals against the rows AnalyticsSeed builds. Several tests move a deal to another board or
 * add rows through the factory's DbContext between requests, so each assertion follows the data as
 * it stands at that point. The time-zone checks take the user's zone to be America/Detroit, as the
 * inline comments state.
 */
using System.Text.Json;
using obnora.Models;
using static obnora.Tests.Http;
using static obnora.Tests.Analytics.UserAnalyticsTests;

namespace obnora.Tests.Analytics;

// The rules the analytics rest on: date ranges and the user's time zone, revenue sums, won and lost boards,
// wrong ids and empty ranges, and whose reports a user sees.
public class AnalyticsRulesTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// Sends each request as the seed's admin through the shared HTTP helper and returns the status
    /// with the parsed JSON body.
    /// </summary>
    static async Task<(int Status, JsonElement Body)> Post(AnalyticsSeed s, string url, object body) => await s.Admin.Client.Send(Http.Post, url, body);

    [Fact]
    public async Task A_date_range_selects_the_deals_created_or_updated_in_it()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        var twoYearsAgo = DateTime.Today.AddYears(-2);
        // A three-day window centred on the day two years back reaches only Ancient, the 9999 won
        // deal; the other deals were created now.
        var old = new { startDate = twoYearsAgo.AddDays(-1), endDate = twoYearsAgo.AddDays(1), userTeamId = s.UserId.ToString() };
        var (_, won) = await Post(s, "/api/user-analytics/won-deals", old);
        Assert.Equal(new[] { 9999.0 }, Numbers(won.GetProperty("data").GetProperty("dealAmounts")));
        var (_, top) = await Post(s, "/api/module-analytics/pipeline/top5-pipelines-by-won-deals", old);
        Assert.Equal(9999.0, top.GetProperty("data")[0].GetProperty("totalAmount").GetDouble());

        // A single day five years back holds no deals: the two deal routes answer 404 with their
        // own messages, while the activity count answers with a zero total.
        var empty = new { startDate = DateTime.Today.AddYears(-5), endDate = DateTime.Today.AddYears(-5), userTeamId = s.UserId.ToString() };
        var (status, body) = await Post(s, "/api/user-analytics/won-deals", empty);
        Assert.Equal((404, "No deals found"), (status, body.GetProperty("message").GetString()));
        (status, body) = await Post(s, "/api/module-analytics/pipeline/top5-pipelines-by-won-deals", empty);
        Assert.Equal((404, "No data found!"), (status, body.GetProperty("message").GetString()));
        (status, body) = await Post(s, "/api/module-analytics/deal/deals-activities-count", empty);
        Assert.Equal(0, body.GetProperty("data").GetProperty("totalDeals").GetInt32());

        // a date range holds the user's own days: 03:00 UTC on 10 January is still 9 January in Detroit
        var late = new DateTime(2024, 1, 10, 3, 0, 0, DateTimeKind.Utc);
        // The deal sits on the Won board and is worked by U, so it counts in U's won deals on
        // whichever local day holds its timestamp.
        var deal = new Deal { Name = "Late", BoardId = s.Won, UserId = s.Admin.UserId, Amount = 700, CreatedAt = late, UpdatedAt = late, DealUsers = [new DealUser { UserId = s.UserId }] };
        f.Db(db => { db.Deals.Add(deal); return db.SaveChanges(); });
        // Day builds a one-day range for U limited to the Sales pipeline; Ask posts it to a
        // user-analytics route, on the deal's UTC day unless told otherwise.
        object Day(string day) => new { startDate = day, endDate = day, userTeamId = s.UserId.ToString(), dealsClosedPipelineId = s.Sales.ToString() };
        async Task<(int Status, JsonElement Body)> Ask(string route, string day = "2024-01-10") => await Post(s, "/api/user-analytics/" + route, Day(day));
        // Won deals are found for the day before, which is the deal's local day, and not for its
        // UTC day; the closed-deals route agrees.
        Assert.Equal((200, 404, 404), ((await Ask("won-deals", "2024-01-09")).Status, (await Ask("won-deals")).Status, (await Ask("closed-deals")).Status));
        // On the UTC day no route counts the deal: revenue is empty, and the won and moved counts
        // are zero.
        Assert.Empty(Numbers((await Ask("pipelines-revenue")).Body.GetProperty("data").GetProperty("revenue")));
        Assert.Equal(0, (await Ask("deals-working-with")).Body.GetProperty("data").GetProperty("wonDeals").GetInt32());
        Assert.Equal(0, (await Ask("moved-deals")).Body.GetProperty("data").GetProperty("count").GetInt32());
        // Moving the deal to Loss and then to Lead shows that the lost and open lists use the same
        // local day.
        f.Db(db => { db.Deals.Find(deal.Id)!.BoardId = s.Loss; return db.SaveChanges(); });
        Assert.Equal(404, (await Ask("lost-deals")).Status);
        f.Db(db => { db.Deals.Find(deal.Id)!.BoardId = s.Lead; return db.SaveChanges(); });
        Assert.Equal(404, (await Ask("open-deals")).Status);
    }

    [Fact]
    public async Task Email_ranges_are_whole_days_of_the_users_time_zone()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        var account = new Email { UserEmail = "tz@obnora.test", EmailServiceProvider = "IMAP", UserId = s.Admin.UserId };
        var today = DateTime.UtcNow.Date;
        f.Db(db =>
        {
            db.Emails.Add(account);
            // 03:00 UTC is still the evening before in America/Detroit; 06:00 UTC is the next day there.
            db.EmailMessages.AddRange(new EmailMessage { MessageId = "a", From = "x@y.test", EmailId = account.Id, CreatedAt = today.AddHours(3) },
                new EmailMessage { MessageId = "b", From = "x@y.test", EmailId = account.Id, CreatedAt = today.AddHours(6) });
            return db.SaveChanges();
        });
        var (_, body) = await Post(s, "/api/email-analytics/counts", new { startDate = today.AddDays(-1), endDate = today.AddDays(-1) });
        // Midnight in Detroit is 04:00 or 05:00 UTC depending on daylight saving, which falls
        // between the two messages, so each day's range holds exactly one of them all year round.
        Assert.Equal(1, body.GetProperty("data").GetProperty("receivedEmails").GetInt32());
        (_, body) = await Post(s, "/api/email-analytics/counts", new { startDate = today, endDate = today });
        Assert.Equal(1, body.GetProperty("data").GetProperty("receivedEmails").GetInt32());
    }

    [Fact]
    public async Task Revenue_sums_the_amounts_of_the_deals_on_the_won_board_only()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        var user = new { filterBy = "Month", userTeamId = s.UserId.ToString() };
        async Task<double> PipelinesRevenue() => Numbers((await Post(s, "/api/user-analytics/pipelines-revenue", user)).Body.GetProperty("data").GetProperty("revenue")).Sum();
        // Within the month only Alpha (1000) and Beta (500) are on Won for U; Ancient is too old,
        // and Gamma and Delta are on other boards.
        Assert.Equal(1500.0, await PipelinesRevenue());
        f.Db(db => { db.Deals.Find(s.Delta)!.BoardId = s.Won; return db.SaveChanges(); });
        // Moving Delta (200) to Won raises the sum to 1700.
        Assert.Equal(1700.0, await PipelinesRevenue());
        var won = (await Post(s, "/api/module-analytics/pipeline/top5-pipelines-by-won-deals", new { filterBy = "Month" })).Body.GetProperty("data")[0];
        // Across the admin's pipelines, Sales now has three won deals in the month (Alpha, Beta
        // and Delta), and the revenue text is checked as the route formats it.
        Assert.Equal((3, "U 1700"), (won.GetProperty("dealsCount").GetInt32(), won.GetProperty("revenue").GetString()));
        // Delta, now won, must have left U's open deals.
        Assert.DoesNotContain("Delta", Names((await Post(s, "/api/user-analytics/open-deals", user)).Body.GetProperty("data").GetProperty("data")));
        f.Db(db => { db.Deals.Find(s.Alpha)!.BoardId = s.Loss; return db.SaveChanges(); });
        var lost = (await Post(s, "/api/module-analytics/pipeline/top5-pipelines-by-lost-deals", new { filterBy = "Month" })).Body.GetProperty("data")[0];
        // With Alpha moved to Loss, the lost board holds Alpha and Gamma: two deals, 1000 + 300 =
        // 1300.
        Assert.Equal((2, 1300.0), (lost.GetProperty("dealsCount").GetInt32(), lost.GetProperty("totalAmount").GetDouble()));
        Assert.Equal(["Alpha", "Gamma"], Names((await Post(s, "/api/user-analytics/lost-deals", user)).Body.GetProperty("data")).Order().ToArray());
    }

    [Fact]
    public async Task Wrong_ids_answer_what_the_code_sets_and_reports_stay_with_their_account()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        // An unknown pipeline id is not an error for the overview: it answers 200 with three zero
        // points.
        var (status, body) = await Post(s, "/api/module-analytics/pipeline/pipeline-overview", new { filterBy = "Month", pipelineOverviewId = Guid.NewGuid().ToString() });
        Assert.Equal(200, status);
        Assert.Equal(new[] { 0.0, 0.0, 0.0 }, Numbers(body.GetProperty("data").GetProperty("series")));
        (status, body) = await Post(s, "/api/user-analytics/won-deals", new { filterBy = "Month", userTeamId = Guid.NewGuid().ToString() });
        Assert.Equal((404, "No deals found"), (status, body.GetProperty("message").GetString()));

        var account = new Email { UserEmail = "own@obnora.test", EmailServiceProvider = "IMAP", UserId = s.Admin.UserId };
        f.Db(db => { db.Emails.Add(account); return db.SaveChanges(); });
        (status, body) = await Post(s, "/api/email-analytics/generate-reports", new { filtersBy = new[] { "totalEmail" }, startDate = DateTime.Today, endDate = DateTime.Today });
        Assert.Equal(200, status);
        var id = body.GetProperty("data").GetProperty("id").GetGuid();
        // The report records exactly the accounts of the admin who asked, here the single one just
        // added.
        Assert.Equal([account.Id], f.Db(db => db.RequestedReports.Single(r => r.Id == id).SelectedAccounts!));
        // A second admin from the factory owns no accounts, and must neither download nor list the
        // first admin's report.
        var other = await f.AdminAsync();
        Assert.Equal(404, (await other.Client.Send(Get, $"/api/email-analytics/download-generated-reports/{id}")).Status);
        Assert.Equal(0, (await other.Client.Send(Get, "/api/email-analytics/get-generated-reports")).Body.GetProperty("data").GetArrayLength());
        (status, body) = await other.Client.Send(Http.Post, "/api/email-analytics/generate-reports", new { filtersBy = new[] { "totalEmail" }, startDate = DateTime.Today, endDate = DateTime.Today });
        // With no email account of its own, the second admin's request for a report is refused
        // with 404.
        Assert.Equal((404, "No email accounts found"), (status, body.GetProperty("message").GetString()));
    }
}
