/*
 * Exercises the api/module-analytics routes through HTTP as the seeded admin and checks each
 * figure against the rows that AnalyticsSeed creates. Each test builds a fresh seed. Most requests
 * go through the Data helper, which posts a body, fails on any non-200 status and hands back the
 * response's "data" element. Several tests then insert a record stamped 03:00 UTC on 10 January
 * 2024 straight into the database, and ask for that single day and for the day before. This pins
 * down that date filters follow the user's local calendar and not UTC. The last three tests sign
 * in sub-users to check what their scope counts.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using obnora.Models;
using static obnora.Tests.Http;
using static obnora.Tests.Analytics.UserAnalyticsTests;

namespace obnora.Tests.Analytics;

// api/module-analytics/*: each controller's routes against the seeded account (one flow a controller).
public class ModuleAnalyticsTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// Defaults the body to a one-month filter, so a route that needs no extra ids can be called
    /// with its route alone. The assertion message carries the route, status and raw JSON, so a
    /// failure shows which call broke. GetProperty throws if the response has no "data" member.
    /// </summary>
    static async Task<JsonElement> Data(AnalyticsSeed s, string route, object? body = null)
    {
        var (status, json) = await s.Admin.Client.Send(Post, "/api/module-analytics/" + route, body ?? new { filterBy = "Month" });
        Assert.True(status == 200, $"{route}: {status} {json}");
        return json.GetProperty("data");
    }

    [Fact]
    public async Task Pipeline_routes_count_the_deals_and_revenue_of_each_pipeline()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        // One body serves three routes. pipelineValueId and pipelineOverviewId both point at
        // Sales, and pipelinesConnectedWith = "Users" makes the connected route group by user and
        // not by team.
        var sales = new { filterBy = "Month", pipelineValueId = s.Sales.ToString(), pipelineOverviewId = s.Sales.ToString(), pipelinesConnectedWith = "Users" };
        var withDeals = await Data(s, "pipeline/pipelines-with-dealscount");
        // Only Sales has deals, and all four seeded Sales deals count toward it.
        Assert.Equal(["Sales"], Names(withDeals));
        Assert.Equal(4, withDeals[0].GetProperty("totalDeals").GetInt32());
        // Sorted before comparing, because the test does not rely on the order in which the route
        // lists pipelines.
        Assert.Equal(["Partners EU", "Support"], Names(await Data(s, "pipeline/pipelines-without-deals")).Order().ToArray());
        var won = (await Data(s, "pipeline/top5-pipelines-by-won-deals"))[0];
        // Comparing a tuple checks name, count and amount in one assertion: two won Sales deals
        // that total 1500.
        Assert.Equal(("Sales", 2, 1500.0), (won.GetProperty("name").GetString(), won.GetProperty("dealsCount").GetInt32(), won.GetProperty("totalAmount").GetDouble()));
        var lost = (await Data(s, "pipeline/top5-pipelines-by-lost-deals"))[0];
        Assert.Equal(("Sales", 1, 300.0), (lost.GetProperty("name").GetString(), lost.GetProperty("dealsCount").GetInt32(), lost.GetProperty("totalAmount").GetDouble()));
        var highest = await Data(s, "pipeline/top5-pipelines-with-highest-reveue");
        Assert.Equal(["Sales"], Strings(highest.GetProperty("labels")));
        Assert.Equal(new[] { 1500.0 }, Numbers(highest.GetProperty("values")));
        var connected = await Data(s, "pipeline/pipelines-connected-with-users-teams", sales);
        // With "Users", the "pipelines" array holds user names that run in parallel with "count".
        // Uma Seller's position in one array picks her count from the other, and an absent name
        // gives index -1, which throws.
        Assert.Equal(2.0, Numbers(connected.GetProperty("count"))[Array.IndexOf(Strings(connected.GetProperty("pipelines")), "Uma Seller")]);
        var values = await Data(s, "pipeline/pipeline-values", sales);
        Assert.Equal(["Sales"], Strings(values.GetProperty("pipelinesNames")));
        Assert.Equal(new[] { 1500.0 }, Numbers(values.GetProperty("reveue")));
        // Only the first two series entries are checked. Slicing with [..2] throws if the series
        // has fewer than two.
        Assert.Equal(new[] { 3.0, 2.0 }, Numbers((await Data(s, "pipeline/pipeline-overview", sales)).GetProperty("series"))[..2]);
        // a date range holds the user's own days: 03:00 UTC on 10 January is still 9 January in Detroit
        var late = new DateTime(2024, 1, 10, 3, 0, 0, DateTimeKind.Utc);
        // The deal sits on the Lead board of the seed, and the admin is both its owner and its
        // only deal user. The SaveChanges count is returned so that f.Db yields a value.
        f.Db(db => { db.Deals.Add(new Deal { Name = "Late", BoardId = s.Lead, UserId = s.Admin.UserId, DealUsers = [new DealUser { UserId = s.Admin.UserId }], CreatedAt = late, UpdatedAt = late }); return db.SaveChanges(); });
        // The body sends a start and end date that are the same day, and no filterBy.
        // pipelineOverviewId is included so the overview route has a pipeline to chart.
        async Task<int> OnDay(string route, int day, Func<JsonElement, int> count) => count(await Data(s, route, new { startDate = $"2024-01-{day:00}", endDate = $"2024-01-{day:00}", pipelineOverviewId = s.Sales.ToString() }));
        // Expected (0, 1): on 10 January nothing is counted, and on 9 January only the late deal
        // is, summed over every pipeline in the response.
        Assert.Equal((0, 1), (await OnDay("pipeline/pipelines-with-dealscount", 10, d => d.EnumerateArray().Sum(p => p.GetProperty("totalDeals").GetInt32())), await OnDay("pipeline/pipelines-with-dealscount", 9, d => d.EnumerateArray().Sum(p => p.GetProperty("totalDeals").GetInt32()))));
        // Series index 1 moves from 0 to 1 between the two days, so the late deal on the Lead
        // board lands in that slot only on the local day.
        Assert.Equal((0, 1), (await OnDay("pipeline/pipeline-overview", 10, d => (int)Numbers(d.GetProperty("series"))[1]), await OnDay("pipeline/pipeline-overview", 9, d => (int)Numbers(d.GetProperty("series"))[1])));
    }

    [Fact]
    public async Task Deal_routes_count_deals_activities_and_revenue()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        var counts = await Data(s, "deal/deals-activities-count");
        // Five deals in all: the four Sales deals plus one more, which the per-pipeline check
        // below places in Partners. Revenue 1500 is the total of the two won deals.
        Assert.Equal((5, 2, 1, 1500.0, 2, 1), (counts.GetProperty("totalDeals").GetInt32(), counts.GetProperty("wonDeals").GetInt32(), counts.GetProperty("lostDeals").GetInt32(),
            counts.GetProperty("revenue").GetDouble(), counts.GetProperty("totalActivities").GetInt32(), counts.GetProperty("completedActivities").GetInt32()));
        var revenue = await Data(s, "deal/revenue-by-users");
        var uma = revenue.GetProperty("usersRevenue").EnumerateArray().Single(u => u.GetProperty("name").GetString() == "Uma Seller");
        // Revenue comes back as a formatted string with a "U " prefix and two decimals, not as a
        // number.
        Assert.Equal((2, "U 1,500.00"), (uma.GetProperty("dealsCount").GetInt32(), uma.GetProperty("revenue").GetString()));
        // The team's revenue is 1000, below Uma's 1500, so the team total does not include every
        // won deal that Uma has.
        Assert.Equal("U 1,000.00", revenue.GetProperty("teamsRevenue")[0].GetProperty("revenue").GetString());
        Assert.Equal(["Call Alpha", "Demo Gamma"], Names(await Data(s, "deal/recent-activities"), "activityName").Order().ToArray());
        var stages = await Data(s, "deal/deals-by-stages");
        // Only the first stage is checked: Won, with the two won deals.
        Assert.Equal(("Won", 2.0), (Strings(stages.GetProperty("stages"))[0], Numbers(stages.GetProperty("deals"))[0]));
        // Uma is engaged in all five seeded deals. The names are sorted because their order is not
        // fixed.
        Assert.Equal(["Alpha", "Beta", "Delta", "Epsilon", "Gamma"], Names((await Data(s, "deal/engaged-users")).GetProperty("usersDeals").EnumerateArray()
            .Single(u => u.GetProperty("name").GetString() == "Uma Seller").GetProperty("deals")).Order().ToArray());
        // Scoped to Sales by pipelineValueId, the value route returns the total amount and the
        // stage names.
        var value = await Data(s, "deal/stages-wise-value", new { filterBy = "Month", pipelineValueId = s.Sales.ToString() });
        Assert.Equal(2000.0, value.GetProperty("totalAmount").GetDouble());
        // Unsorted on purpose: the stage order Won, Loss, Lead is part of what is checked.
        Assert.Equal(["Won", "Loss", "Lead"], Strings(value.GetProperty("stages")));
        // ToDictionary throws on a repeated pipeline name. The Support entry with 0 shows that
        // pipelines without deals are still listed.
        var byPipeline = (await Data(s, "deal/deals-by-pipelines")).EnumerateArray().ToDictionary(p => p.GetProperty("pipelineName").GetString()!, p => p.GetProperty("dealsCount").GetInt32());
        Assert.Equal((4, 1, 0), (byPipeline["Sales"], byPipeline["Partners"], byPipeline["Support"]));
        // a date range holds the user's own days: 03:00 UTC on 10 January is still 9 January in Detroit
        var late = new DateTime(2024, 1, 10, 3, 0, 0, DateTimeKind.Utc);
        // Unlike the pipeline test, the deal user here is s.UserId and not the admin, so
        // engaged-users has exactly one entry on 9 January.
        f.Db(db => { db.Deals.Add(new Deal { Name = "Late", BoardId = s.Lead, UserId = s.Admin.UserId, DealUsers = [new DealUser { UserId = s.UserId }], CreatedAt = late, UpdatedAt = late }); return db.SaveChanges(); });
        async Task<int> OnDay(string route, int day, Func<JsonElement, int> count) => count(await Data(s, route, new { startDate = $"2024-01-{day:00}", endDate = $"2024-01-{day:00}" }));
        Assert.Equal((0, 1), (await OnDay("deal/deals-activities-count", 10, d => d.GetProperty("totalDeals").GetInt32()), await OnDay("deal/deals-activities-count", 9, d => d.GetProperty("totalDeals").GetInt32())));
        // On a single day only the late deal is present, so exactly one stage, its Lead board,
        // appears, and none appears on 10 January.
        Assert.Equal((0, 1), (await OnDay("deal/deals-by-stages", 10, d => d.GetProperty("stages").GetArrayLength()), await OnDay("deal/deals-by-stages", 9, d => d.GetProperty("stages").GetArrayLength())));
        Assert.Equal((0, 1), (await OnDay("deal/engaged-users", 10, d => d.GetProperty("usersDeals").GetArrayLength()), await OnDay("deal/engaged-users", 9, d => d.GetProperty("usersDeals").GetArrayLength())));
    }

    [Fact]
    public async Task Organization_product_contact_and_activity_routes_count_what_was_made()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        // The count route returns a bare number as "data", not an object.
        Assert.Equal(1, (await Data(s, "organization/organizations-count")).GetInt32());
        Assert.Equal(["Acme"], Names(await Data(s, "organization/recent-organizations")));
        var analysis = (await Data(s, "organization/organization-analysis")).GetProperty("organizationAnalysis")[0];
        // The one seeded organization, Acme, carries all five seeded deals.
        Assert.Equal(("Acme", 5), (analysis.GetProperty("name").GetString(), analysis.GetProperty("noOfDeals").GetInt32()));
        // a date range holds the user's own days: 03:00 UTC on 10 January is still 9 January in Detroit
        var late = new DateTime(2024, 1, 10, 3, 0, 0, DateTimeKind.Utc);
        f.Db(db => { db.Organizations.Add(new Organization { Name = "Late Co", UserId = s.Admin.UserId, CreatedAt = late, UpdatedAt = late }); return db.SaveChanges(); });
        // The late organization falls outside 10 January and inside 9 January, so the counts are 0
        // and 1.
        Assert.Equal(0, (await Data(s, "organization/organizations-count", new { startDate = "2024-01-10", endDate = "2024-01-10" })).GetInt32());
        Assert.Equal(1, (await Data(s, "organization/organizations-count", new { startDate = "2024-01-09", endDate = "2024-01-09" })).GetInt32());

        // Product counts are nested under totalProducts.current.
        Assert.Equal(3, (await Data(s, "product/products-count")).GetProperty("totalProducts").GetProperty("current").GetInt32());
        var active = await Data(s, "product/active-Inactive-count");
        // Two active and one inactive make up the three products counted above.
        Assert.Equal((2, 1), (active.GetProperty("activeProducts").GetInt32(), active.GetProperty("inActiveProducts").GetInt32()));
        var byUsers = await Data(s, "product/most-products-by-users");
        // Uma's product count is read from the same position as her name in the parallel usernames
        // array.
        Assert.Equal(1.0, Numbers(byUsers.GetProperty("productCounts"))[Array.IndexOf(Strings(byUsers.GetProperty("usernames")), "Uma Seller")]);
        // Unsorted: the order Relic, Gadget, Widget is checked as returned.
        Assert.Equal(["Relic", "Gadget", "Widget"], Names(await Data(s, "product/recent-products")));
        // Reuses the late timestamp from the organization check to add a product on the same local
        // day.
        f.Db(db => { db.Products.Add(new Product { Name = "Late", Price = 1, Status = obnora.Utils.Enums.ProductStatus.Active, UserId = s.Admin.UserId, CreatedById = s.Admin.UserId, CreatedAt = late, UpdatedAt = late }); return db.SaveChanges(); });
        Assert.Equal(0, (await Data(s, "product/products-count", new { startDate = "2024-01-10", endDate = "2024-01-10" })).GetProperty("totalProducts").GetProperty("current").GetInt32());
        Assert.Equal(1, (await Data(s, "product/products-count", new { startDate = "2024-01-09", endDate = "2024-01-09" })).GetProperty("totalProducts").GetProperty("current").GetInt32());

        var contacts = await Data(s, "contact/contacts-count");
        // One contact in total, and it is active.
        Assert.Equal((1, 1), (contacts.GetProperty("totalContacts").GetInt32(), contacts.GetProperty("activeContacts").GetInt32()));
        var contactDeals = (await Data(s, "contact/contact-analysis")).GetProperty("analysis")[0];
        // Cara Buyer is linked to two deals.
        Assert.Equal(("Cara Buyer", 2), (contactDeals.GetProperty("name").GetString(), contactDeals.GetProperty("deals").GetInt32()));
        f.Db(db => { db.Contacts.Add(new Contact { FirstName = "Late", LastName = "Lead", UserId = s.Admin.UserId, CreatedAt = late, UpdatedAt = late }); return db.SaveChanges(); });
        Assert.Equal(0, (await Data(s, "contact/contacts-count", new { startDate = "2024-01-10", endDate = "2024-01-10" })).GetProperty("totalContacts").GetInt32());
        Assert.Equal(1, (await Data(s, "contact/contacts-count", new { startDate = "2024-01-09", endDate = "2024-01-09" })).GetProperty("totalContacts").GetInt32());

        var activities = await Data(s, "activity/activities-count");
        // Four activities, two with no deal and one completed, each read from its "current" value.
        Assert.Equal((4, 2, 1), (activities.GetProperty("totalActivities").GetProperty("current").GetInt32(),
            activities.GetProperty("activitiesWithoutDeals").GetProperty("current").GetInt32(), activities.GetProperty("completedActivities").GetProperty("current").GetInt32()));
        f.Db(db => { db.Activities.Add(new Activity { Name = "Late call", UserId = s.Admin.UserId, CreatedById = s.Admin.UserId, CreatedAt = late, UpdatedAt = late }); return db.SaveChanges(); });
        Assert.Equal(0, (await Data(s, "activity/activities-count", new { startDate = "2024-01-10", endDate = "2024-01-10" })).GetProperty("totalActivities").GetProperty("current").GetInt32());
        Assert.Equal(1, (await Data(s, "activity/activities-count", new { startDate = "2024-01-09", endDate = "2024-01-09" })).GetProperty("totalActivities").GetProperty("current").GetInt32());
        // Of the seeded activities, one has no status.
        Assert.Equal(1, (await Data(s, "activity/activities-without-status")).GetInt32());
        // The activity route lists three activities, one more than deal/recent-activities above.
        Assert.Equal(["Call Alpha", "Demo Gamma", "Plan"], Names(await Data(s, "activity/recent-activities"), "activityName").Order().ToArray());
        // Filtering by the seed's closed status leaves only Demo Gamma, the activity counted as
        // completed.
        Assert.Equal(["Demo Gamma"], Names(await Data(s, "activity/recent-activities", new { filterBy = "Month", statusId = s.ClosedStatus.ToString() }), "activityName"));
        var most = await Data(s, "activity/most-activities-by-users");
        // "sublabel" names the users and "data" holds their counts: Uma with three.
        Assert.Equal(["Uma Seller"], Strings(most.GetProperty("sublabel")));
        Assert.Equal(new[] { 3.0 }, Numbers(most.GetProperty("data")));
    }

    [Fact]
    public async Task Deal_counts_reach_a_sub_user_who_sees_all_and_a_won_deal_without_amount()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        f.Db(db =>
        {
            // The AppModule is added in the same save as the extra deal, before the analyst signs
            // in.
            db.AppModules.Add(new AppModule { Name = "Module Based Analytics" });
            // Zeta is put on the Won board and given no Amount.
            db.Deals.Add(new Deal { Name = "Zeta", BoardId = s.Won, UserId = s.Admin.UserId });
            return db.SaveChanges();
        });
        // The analyst is a new user under the admin, with the "Analyst" role fetched through the
        // admin's client.
        var analyst = await f.SignInAsync(TestAccounts.NewUser(s.Admin.UserId, await f.RoleAsync(s.Admin.Client, "Analyst")));
        var (status, json) = await analyst.Client.Send(Post, "/api/module-analytics/deal/deals-activities-count", new { filterBy = "Month" });
        Assert.True(status == 200, $"{status} {json}");
        var counts = json.GetProperty("data");
        // The analyst sees six deals (the seeded five plus Zeta) and three won deals. Revenue
        // stays at 1500 because Zeta has no amount.
        Assert.Equal((6, 3, 1500.0), (counts.GetProperty("totalDeals").GetInt32(), counts.GetProperty("wonDeals").GetInt32(), counts.GetProperty("revenue").GetDouble()));
    }

    [Fact]
    public async Task Organization_count_of_a_sub_user_leaves_out_assigned_organizations_outside_the_period()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        // A sub-user of the admin with no role.
        var seller = await f.SignInAsync(TestAccounts.NewUser(s.Admin.UserId, null));
        // The organization is dated two years back, well outside a one-month filter.
        var old = new Organization { Name = "Old Co", UserId = s.Admin.UserId, CreatedAt = DateTime.UtcNow.AddYears(-2), UpdatedAt = DateTime.UtcNow.AddYears(-2) };
        // Assigning the old organization to the seller through OrganizationUser must still not
        // bring it into the month's count.
        f.Db(db => { db.Organizations.Add(old); db.OrganizationUsers.Add(new OrganizationUser { OrganizationId = old.Id, UserId = seller.UserId }); return db.SaveChanges(); });
        var (status, json) = await seller.Client.Send(Post, "/api/module-analytics/organization/organizations-count", new { filterBy = "Month" });
        // Status and count are asserted together: a 200 with zero organizations.
        Assert.Equal((200, 0), (status, json.GetProperty("data").GetInt32()));
    }

    [Fact]
    public async Task Pipelines_connected_with_a_sub_user_who_sees_its_own_count_a_child_pipeline_updated_in_the_period()
    {
        var s = await AnalyticsSeed.CreateAsync(f);
        // The user object is kept so that its Name can be compared with the response.
        var user = TestAccounts.NewUser(s.Admin.UserId, null);
        var seller = await f.SignInAsync(user);
        f.Db(db =>
        {
            // Single fails unless Partners has exactly one child pipeline.
            var eu = db.Pipelines.Single(p => p.ParentId == s.Partners);
            // The seller is assigned to both Partners and its child, and SaveChanges runs first so
            // the rows exist for the update below.
            db.PipelineUsers.AddRange(new PipelineUser { PipelineId = s.Partners, UserId = seller.UserId }, new PipelineUser { PipelineId = eu.Id, UserId = seller.UserId });
            db.SaveChanges();
            // ExecuteUpdate writes straight to the database and changes only CreatedAt, so the
            // child's UpdatedAt stays within the month.
            return db.Pipelines.Where(p => p.Id == eu.Id).ExecuteUpdate(u => u.SetProperty(p => p.CreatedAt, DateTime.UtcNow.AddYears(-2)));
        });
        var (status, json) = await seller.Client.Send(Post, "/api/module-analytics/pipeline/pipelines-connected-with-users-teams", new { filterBy = "Month", pipelinesConnectedWith = "Users" });
        Assert.True(status == 200, $"{status} {json}");
        // The only entry is the seller, the signed-in user, with a count of 1.
        Assert.Equal([user.Name], Strings(json.GetProperty("data").GetProperty("pipelines")));
        Assert.Equal(new[] { 1.0 }, Numbers(json.GetProperty("data").GetProperty("count")));
    }
}
