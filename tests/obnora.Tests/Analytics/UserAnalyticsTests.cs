/*
 * Checks the api/user-analytics and api/shared-analytics-detail routes against a fresh
 * AnalyticsSeed. It also holds the static helpers Names, Strings and Numbers, which turn JSON
 * arrays into plain arrays for comparison. ModuleAnalyticsTests imports these helpers with a using
 * static. User routes are asked about one user or one team, and the seed's figures are compared
 * for each. Further tests cover a missing user or team, a request from another account and the
 * lists used for dropdowns.
 */
using System.Text.Json;
using static obnora.Tests.Http;

namespace obnora.Tests.Analytics;

// api/user-analytics and api/shared-analytics-detail: each route's figures against the seeded account.
public class UserAnalyticsTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// Reads one string property from each element, "name" by default. GetProperty throws if an
    /// element lacks the property.
    /// </summary>
    public static string[] Names(JsonElement items, string property = "name") => items.EnumerateArray().Select(i => i.GetProperty(property).GetString()!).ToArray();
    public static string[] Strings(JsonElement items) => items.EnumerateArray().Select(i => i.GetString()!).ToArray();
    /// <summary>
    /// GetDouble throws on any element that is not a JSON number.
    /// </summary>
    public static double[] Numbers(JsonElement items) => items.EnumerateArray().Select(i => i.GetDouble()).ToArray();

    [Fact]
    public async Task User_analytics_routes_answer_the_figures_of_the_user_or_team()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        // The user body also carries the Sales pipeline for the routes that chart stages and
        // closed deals.
        var user = new { filterBy = "Month", userTeamId = s.UserId.ToString(), dealsByStagePipelineId = s.Sales.ToString(), dealsClosedPipelineId = s.Sales.ToString() };
        // A with-expression on the anonymous type copies every field and swaps only userTeamId for
        // the team.
        var team = user with { userTeamId = s.TeamId.ToString() };
        // Local to this test, unlike the module helper: it posts to api/user-analytics and has no
        // default body.
        async Task<JsonElement> Data(string route, object body)
        {
            var (status, json) = await s.Admin.Client.Send(Post, "/api/user-analytics/" + route, body);
            Assert.True(status == 200, $"{route}: {status} {json}");
            return json.GetProperty("data");
        }

        // Unsorted, so Partners EU ahead of Sales is part of what is checked.
        Assert.Equal(["Partners EU", "Sales"], Names(await Data("engaged-pipelines", user)));
        var working = await Data("deals-working-with", team);
        Assert.Equal((1, 1, 1), (working.GetProperty("wonDeals").GetInt32(), working.GetProperty("lostDeals").GetInt32(), working.GetProperty("activeDeals").GetInt32()));
        var revenue = await Data("pipelines-revenue", user);
        Assert.Equal(["Sales"], Strings(revenue.GetProperty("pipelineNames")));
        Assert.Equal(new[] { 1500.0 }, Numbers(revenue.GetProperty("revenue")));
        Assert.Equal("U 1,500.00", revenue.GetProperty("totalAmount").GetString());
        var won = await Data("won-deals", user);
        // The user's won amounts are 1000 and 500, in that order, and they add up to the 1500
        // revenue above. The team sees only the 1000.
        Assert.Equal(new[] { 1000.0, 500.0 }, Numbers(won.GetProperty("dealAmounts")));
        Assert.Equal(new[] { 1000.0 }, Numbers((await Data("won-deals", team)).GetProperty("dealAmounts")));
        var lost = await Data("lost-deals", user);
        Assert.Equal(("Gamma", 300.0), (lost[0].GetProperty("name").GetString(), lost[0].GetProperty("lostAmount").GetDouble()));
        Assert.Equal(["Delta", "Epsilon"], Names((await Data("open-deals", user)).GetProperty("data")).Order().ToArray());
        // Only the sum of closed counts is checked: two deals.
        Assert.Equal(2.0, Numbers((await Data("closed-deals", user)).GetProperty("counts")).Sum());
        Assert.Contains("Loss-to-Lead", Strings((await Data("moved-deals", user)).GetProperty("datasetLabels")));
        var stages = await Data("deals-by-stages", team);
        // For the team, the answer is keyed by the Partners pipeline id and counts one deal, whose
        // stage is Intake.
        Assert.Equal((s.Partners, 1), (stages.GetProperty("key").GetGuid(), stages.GetProperty("value").GetProperty("pipeline").GetProperty("count").GetInt32()));
        Assert.Equal(["Intake"], Names(stages.GetProperty("value").GetProperty("boards"), "stage"));
        Assert.Equal(["Call Alpha", "Plan"], Names(await Data("activities-without-status", user)).Order().ToArray());
        Assert.Equal(["Demo Gamma"], Names(await Data("completed-activities", user)));
        Assert.Equal(["Call Alpha", "Plan"], Names(await Data("active-activities", user)).Order().ToArray());
        Assert.Equal(1.0, Numbers((await Data("products", user)).GetProperty("counts")).Sum());
        var orgContacts = await Data("organizations-contacts", user);
        Assert.Equal((1.0, 1.0), (Numbers(orgContacts.GetProperty("countValues")).Sum(), Numbers(orgContacts.GetProperty("organizationsCount")).Sum()));

        // With no userTeamId, the route answers 400 with the message checked here.
        var (status, body) = await s.Admin.Client.Send(Post, "/api/user-analytics/won-deals", new { filterBy = "Month" });
        Assert.Equal((400, "Either user or team must be selected."), (status, body.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task Deals_working_with_counts_a_sub_users_deals_and_deals_by_stages_answers_without_child_pipelines()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        var (status, body) = await s.Admin.Client.Send(Post, "/api/user-analytics/deals-working-with", new { filterBy = "Month", userTeamId = s.UserId.ToString() });
        Assert.Equal(200, status);
        // For the user alone, two won, one lost and two active deals, against one of each for the
        // team.
        Assert.Equal((2, 1, 2), (body.GetProperty("data").GetProperty("wonDeals").GetInt32(), body.GetProperty("data").GetProperty("lostDeals").GetInt32(), body.GetProperty("data").GetProperty("activeDeals").GetInt32()));
        (status, body) = await s.Admin.Client.Send(Post, "/api/user-analytics/deals-by-stages", new { filterBy = "Month", userTeamId = s.Admin.UserId.ToString() });
        Assert.True(status == 200, $"{status} {body}");
    }

    [Fact]
    public async Task User_analytics_routes_answer_nothing_of_another_accounts_user()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        var other = await f.AdminAsync();
        // s.UserId belongs to the seeded account, but the request is sent by an admin of another
        // account.
        var body = new { filterBy = "Month", userTeamId = s.UserId.ToString(), dealsClosedPipelineId = s.Sales.ToString() };
        async Task<(int Status, JsonElement Body)> Ask(string route) => await other.Client.Send(Post, "/api/user-analytics/" + route, body);
        foreach (var route in new[] { "won-deals", "lost-deals", "open-deals", "closed-deals" })
            Assert.Equal((route, 404), (route, (await Ask(route)).Status));
        var orgContacts = (await Ask("organizations-contacts")).Body.GetProperty("data");
        // Routes that do not answer 404 must report zero for another account's user.
        Assert.Equal((0.0, 0.0), (Numbers(orgContacts.GetProperty("countValues")).Sum(), Numbers(orgContacts.GetProperty("organizationsCount")).Sum()));
        Assert.Equal(0, (await Ask("moved-deals")).Body.GetProperty("data").GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Shared_routes_list_the_pipelines_statuses_users_and_teams_that_were_made()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        var (status, body) = await s.Admin.Client.Send(Post, "/api/shared-analytics-detail/pipelines-DDL", new { filterBy = "Month" });
        Assert.Equal(200, status);
        var pipelines = body.GetProperty("data");
        // The dropdown lists top-level pipelines only, in this order, with Partners EU nested
        // under Partners.
        Assert.Equal(["Partners", "Sales", "Support"], Names(pipelines));
        Assert.Equal(["Partners EU"], Names(pipelines[0].GetProperty("childPipelines")));
        // a date range holds the user's own days: 03:00 UTC on 10 January is still 9 January in Detroit
        var late = new DateTime(2024, 1, 10, 3, 0, 0, DateTimeKind.Utc);
        f.Db(db => { db.Pipelines.Add(new obnora.Models.Pipeline { Name = "Late", UserId = s.Admin.UserId, CreatedAt = late, UpdatedAt = late }); return db.SaveChanges(); });
        // When no pipeline falls on the day, the route answers 404 and not an empty list.
        Assert.Equal(404, (await s.Admin.Client.Send(Post, "/api/shared-analytics-detail/pipelines-DDL", new { startDate = "2024-01-10", endDate = "2024-01-10" })).Status);
        // On 9 January the late pipeline is the only one listed.
        Assert.Equal(["Late"], Names((await s.Admin.Client.Send(Post, "/api/shared-analytics-detail/pipelines-DDL", new { startDate = "2024-01-09", endDate = "2024-01-09" })).Body.GetProperty("data")));
        Assert.Equal(["Done", "Open"], Names((await s.Admin.Client.Send(Get, "/api/shared-analytics-detail/activity-statuses-DDL")).Body.GetProperty("data")).Order().ToArray());
        Assert.Equal(["Uma Seller"], Names((await s.Admin.Client.Send(Get, "/api/shared-analytics-detail/users")).Body.GetProperty("data")));
        Assert.Equal(["Closers"], Names((await s.Admin.Client.Send(Get, "/api/shared-analytics-detail/teams")).Body.GetProperty("data")));
    }
}
