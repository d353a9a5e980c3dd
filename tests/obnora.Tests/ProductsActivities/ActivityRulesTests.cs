using obnora.Models;
using obnora.Utils.Enums;
using static obnora.Tests.Http;

namespace obnora.Tests.ProductsActivities;

// The rules the activity jobs rest on: default statuses, opening and closing, the statistics, visibility and account scope.
public class ActivityRulesTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    const string A = "/api/activity";

    [Fact]
    public async Task Open_and_closed_are_default_statuses_that_cannot_be_deleted_and_activities_may_have_none()
    {
        var admin = await f.AdminAsync();
        var ids = await ActivityJobsTests.Activities(f, admin, admin.UserId, ("One", 1, null), ("Two", 1, null));
        // A second batch on the same account must not seed the default statuses again; the check
        // below expects exactly two.
        await ActivityJobsTests.Activities(f, admin, admin.UserId, ("Three", 1, null));
        var statuses = f.Db(db => db.ActivityStatuses.Where(s => s.UserId == admin.UserId).ToList());
        Assert.Equal([("Closed", ActivityStatusType.Closed), ("Open", ActivityStatusType.Active)], statuses.Select(s => (s.Name!, s.StatusType)).OrderBy(s => s.Item1));
        foreach (var status in statuses)
            Assert.Equal(409, (await admin.Client.Send(Delete, $"{A}/delete-activity-status/{status.Id}")).Status);

        // Guid.Empty as the status id clears the status instead of being looked up.
        Assert.Equal(200, (await admin.Client.Send(Put, $"{A}/update-status/{ids["Two"]}?statusId={Guid.Empty}")).Status);
        Assert.Null(f.Db(db => db.Activities.First(a => a.Id == ids["Two"]).ActivityStatusId));
        var grid = (await admin.Client.Send(Get, A)).Data().GetProperty("responseGrid").EnumerateArray()
            .ToDictionary(s => s.GetProperty("name").GetString()!, s => s.GetProperty("count").GetInt32());
        // One and Three stay Open, Two now counts under the "Without Status" bucket, and nothing
        // is closed.
        Assert.Equal((1, 2, 0), (grid["Without Status"], grid["Open"], grid["Closed"]));
        // Guid.Empty in the route lists the activities that have no status.
        Assert.Equal(["Two"], (await admin.Client.Send(Get, $"{A}/get-activities-by-status/{Guid.Empty}")).Data().GetProperty("data").EnumerateArray().Select(a => a.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Closing_twice_is_refused_and_opening_an_open_activity_changes_nothing()
    {
        var admin = await f.AdminAsync();
        var id = (await ActivityJobsTests.Activities(f, admin, admin.UserId, ("Task", 1, null)))["Task"];
        Assert.Equal(200, (await admin.Client.Send(Put, $"{A}/close-activity?Id={id}")).Status);
        Assert.Equal(409, (await admin.Client.Send(Put, $"{A}/close-activity?Id={id}")).Status);
        Assert.Equal(200, (await admin.Client.Send(Put, $"{A}/open-activity?Id={id}")).Status);
        var (status, body) = await admin.Client.Send(Put, $"{A}/open-activity?Id={id}");
        Assert.Equal((200, "Activity is already open"), (status, body.GetProperty("message").GetString()));
        // Creation, close and reopen make 3 entries. The refused close and the no-op open write
        // none.
        Assert.Equal(3, f.Db(db => db.ActivityLogs.Count(l => l.ActivityId == id)));
        Assert.Equal(404, (await admin.Client.Send(Put, $"{A}/close-activity?Id={Guid.NewGuid()}")).Status);
    }

    [Fact]
    public async Task The_statistics_count_overdue_open_and_closed_activities_of_the_account_only()
    {
        var admin = await f.AdminAsync();
        // Past: Late (-2), Later (-1), Done (-3, closed below), Parked (-5, status cleared below).
        // Future: Soon (+2).
        var ids = await ActivityJobsTests.Activities(f, admin, admin.UserId, ("Late", -2, null), ("Later", -1, null), ("Soon", 2, null), ("Done", -3, null), ("Parked", -5, null));
        await admin.Client.Send(Put, $"{A}/close-activity?Id={ids["Done"]}");
        await admin.Client.Send(Put, $"{A}/update-status/{ids["Parked"]}?statusId={Guid.Empty}");
        // A second account with a past activity, which must not reach the first account's figures.
        var other = await f.AdminAsync();
        await ActivityJobsTests.Activities(f, other, other.UserId, ("Foreign", -2, null));

        async Task<System.Text.Json.JsonElement> Stats(ActivityFilterNew filter) => (await admin.Client.Send(Get, $"{A}/get-detail-statistics?activityFilterNew={(int)filter}")).Data();
        var all = await Stats(ActivityFilterNew.AllActivities);
        // Overdue 3 = Late, Later, Parked (past and not closed, with or without a status). Not
        // overdue 1 = Soon. Total 5. Open 3 = Late, Later, Soon. Closed 1 = Done. Foreign counts
        // nowhere.
        Assert.Equal((3, 1, 5, 3, 1), (all.GetProperty("overdueCount").GetInt32(), all.GetProperty("notOverdueCount").GetInt32(), all.GetProperty("totalCount").GetInt32(),
            all.GetProperty("openCount").GetInt32(), all.GetProperty("closedCount").GetInt32()));
        string[] Open(System.Text.Json.JsonElement s) => s.GetProperty("openActivities").EnumerateArray().Select(a => a.GetProperty("activityName").GetString()!).Order().ToArray();
        Assert.Equal(["Late", "Later", "Soon"], Open(all));
        Assert.Equal(["Late", "Later"], Open(await Stats(ActivityFilterNew.OverDueActivities)));
        Assert.Equal(["Soon"], Open(await Stats(ActivityFilterNew.NotOverDueActivities)));
        var closed = (await admin.Client.Send(Get, $"{A}/get-closed-activities")).Data();
        // Without showAllClosed the count is given, but the list comes back null.
        Assert.Equal((1, System.Text.Json.JsonValueKind.Null), (closed.GetProperty("closedCount").GetInt32(), closed.GetProperty("closedActivities").ValueKind));
        // Another account's activity answers 404, as if it did not exist.
        Assert.Equal(404, (await other.Client.Send(Put, $"{A}/close-activity?Id={ids["Soon"]}")).Status);
    }

    [Fact]
    public async Task An_activity_keeps_its_day_in_the_user_zone_and_is_not_overdue_on_that_day()
    {
        var admin = await f.AdminAsync();
        // A date-only value comes back as the same calendar day, so the day is kept in the user's
        // zone and not shifted through UTC.
        Assert.Equal(200, (await admin.Client.Send(Post, A, new { name = "Fair", date = "2026-12-20" })).Status);
        var id = f.Db(db => db.Activities.Single(a => a.UserId == admin.UserId).Id);
        DateTime Day(System.Text.Json.JsonElement a) => a.GetProperty("date").GetDateTime();
        Assert.Equal(new DateTime(2026, 12, 20), Day((await admin.Client.Send(Get, $"{A}/{id}")).Data()));

        // The test takes America/Detroit as the user's zone. For some hours each day its date
        // differs from the UTC date.
        var today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "America/Detroit").Date;
        Assert.Equal(200, (await admin.Client.Send(Put, $"{A}/{id}", new { name = "Fair", date = today.ToString("yyyy-MM-dd") })).Status);
        Assert.Equal(today, Day((await admin.Client.Send(Get, $"{A}/{id}")).Data()));
        var stats = (await admin.Client.Send(Get, $"{A}/get-detail-statistics?activityFilterNew={(int)ActivityFilterNew.AllActivities}")).Data();
        Assert.Equal((0, 1), (stats.GetProperty("overdueCount").GetInt32(), stats.GetProperty("notOverdueCount").GetInt32()));
    }

    [Fact]
    public async Task The_day_filters_take_the_day_in_the_user_zone_at_any_hour()
    {
        var admin = await f.AdminAsync();
        await ActivityJobsTests.Activities(f, admin, admin.UserId, ("Early", 0, null), ("Late", 0, null), ("Next", 0, null));
        var detroit = TimeZoneInfo.FindSystemTimeZoneById("America/Detroit");
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, detroit).Date;
        // Local times are 00:30 and 23:30 today and 00:30 tomorrow. 23:30 in Detroit is already
        // the next day in UTC, so filtering on the UTC day would move Late to Tomorrow.
        var local = new Dictionary<string, DateTime> { ["Early"] = today.AddMinutes(30), ["Late"] = today.AddHours(23.5), ["Next"] = today.AddDays(1).AddMinutes(30) };
        // Set straight in the database as UTC so the hours are exact.
        f.Db(db => { foreach (var a in db.Activities.Where(a => a.UserId == admin.UserId)) a.Date = TimeZoneInfo.ConvertTimeToUtc(local[a.Name!], detroit); return db.SaveChanges(); });
        async Task<string[]> Filtered(ActivityFilter filter) => (await admin.Client.Send(Get, $"{A}?displayType=table&FilterBy={filter}")).Data()
            .GetProperty("responseTable").GetProperty("data").EnumerateArray().Select(a => a.GetProperty("name").GetString()!).Order().ToArray();
        Assert.Equal(["Early", "Late"], await Filtered(ActivityFilter.Today));
        Assert.Equal(["Next"], await Filtered(ActivityFilter.Tomorrow));
    }

    [Fact]
    public async Task A_member_with_self_visibility_sees_only_the_activities_assigned_to_it()
    {
        var admin = await f.AdminAsync();
        var modules = f.Db(db => db.AppModules.Select(m => new { m.Id, m.Name }).ToList());
        // The role has full rights on every module, but its Activities visibility is Self.
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/roles", new
        {
            name = "Own activities",
            appmodulelists = modules.Select(m => new { appModuleId = m.Id, isView = true, isCreate = true, isUpdate = true, isDelete = true, visibilityLevel = m.Name == "Activities" ? "Self" : "All" })
        })).Status);
        // The fresh account has only the role made above, so First picks it.
        var role = f.Db(db => db.Roles.First(r => r.UserId == admin.UserId).Id);
        var member = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, role));
        // Mine is assigned to the member; Theirs, made by the admin, is not.
        Assert.Equal(200, (await admin.Client.Send(Post, A, new { name = "Mine", date = DateTime.UtcNow, userIds = new[] { member.UserId } })).Status);
        await ActivityJobsTests.Activities(f, admin, admin.UserId, ("Theirs", 1, null));
        var open = f.Db(db => db.ActivityStatuses.First(s => s.UserId == admin.UserId && s.Name == "Open").Id);

        string[] Names(System.Text.Json.JsonElement list) => list.EnumerateArray().Select(a => a.GetProperty("name").GetString()!).Order().ToArray();
        Assert.Equal(["Mine"], Names((await member.Client.Send(Get, $"{A}/get-activities-by-status/{open}")).Data().GetProperty("data")));
        Assert.Equal(["Mine"], Names((await member.Client.Send(Get, $"{A}?displayType=table")).Data().GetProperty("responseTable").GetProperty("data")));
        Assert.Equal(["Mine", "Theirs"], Names((await admin.Client.Send(Get, $"{A}?displayType=table")).Data().GetProperty("responseTable").GetProperty("data")));
    }
}
