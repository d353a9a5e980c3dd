using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using obnora.Models;
using static obnora.Tests.Http;

namespace obnora.Tests.ProductsActivities;

// ActivityController (api/activity), ActivityAttachmentsController, ActivityLogController, ActivityNotesController,
// ActivityTaskController.
public class ActivityJobsTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    const string A = "/api/activity";

    /// <summary>
    /// Posts each item as an activity dated Days from now, with the description Name plus "!". It
    /// then returns every activity of the account keyed by name, including ones made by earlier
    /// calls, so a repeated name makes ToDictionary throw.
    /// </summary>
    public static async Task<Dictionary<string, Guid>> Activities(ObnoraFactory f, Signed admin, Guid accountId, params (string Name, int Days, Guid? Deal)[] items)
    {
        foreach (var (name, days, deal) in items)
            Assert.Equal(200, (await admin.Client.Send(Post, A, new { name, date = DateTime.UtcNow.AddDays(days), dealId = deal, description = name + "!", dueTime = "10:00" })).Status);
        return f.Db(db => db.Activities.Where(a => a.UserId == accountId).ToDictionary(a => a.Name!, a => a.Id));
    }

    /// <summary>
    /// Sorted so the check does not depend on the order the server returns.
    /// </summary>
    static string[] Names(JsonElement list, string name = "name") => list.EnumerateArray().Select(a => a.GetProperty(name).GetString()!).OrderBy(n => n).ToArray();

    [Fact]
    public async Task Activities_are_created_listed_read_changed_closed_reopened_and_deleted()
    {
        var admin = await f.AdminAsync();
        var board = f.Deals(admin.UserId, 2);
        // Call lies two days back, Visit three days ahead, and Email has no deal.
        var ids = await Activities(f, admin, admin.UserId, ("Call", -2, board.DealIds[0]), ("Visit", 3, board.DealIds[1]), ("Email", 1, null));
        // A missing name is refused with 400.
        Assert.Equal(400, (await admin.Client.Send(Post, A, new { date = DateTime.UtcNow })).Status);
        // Creating an activity on a deal writes exactly one log entry on that deal.
        Assert.Equal(1, f.Db(db => db.DealLogs.Count(l => l.DealId == board.DealIds[0])));
        var statuses = f.Db(db => db.ActivityStatuses.Where(s => s.UserId == admin.UserId).ToDictionary(s => s.Name!, s => s.Id));
        // The first activity of an account seeds exactly these two statuses.
        Assert.Equal(["Closed", "Open"], statuses.Keys.Order());

        var grid = (await admin.Client.Send(Get, A)).Data().GetProperty("responseGrid");
        Assert.Equal(3, grid.EnumerateArray().First(s => s.GetProperty("name").GetString() == "Open").GetProperty("count").GetInt32());
        // "vis" finds "Visit", so the search ignores case.
        var table = (await admin.Client.Send(Get, $"{A}?displayType=table&Search=vis")).Data().GetProperty("responseTable");
        Assert.Equal(["Visit"], Names(table.GetProperty("data")));
        Assert.Equal("Deal 2", table.GetProperty("data")[0].GetProperty("relatedTo").GetProperty("dealName").GetString());
        // This check reads the status code carried in the body, not the HTTP status.
        Assert.Equal(409, (await admin.Client.Send(Get, $"{A}?displayType=list")).Body.GetProperty("statusCode").GetInt32());
        Assert.Equal("Call!", (await admin.Client.Send(Get, $"{A}/{ids["Call"]}")).Data().GetProperty("description").GetString());
        // Call, Email, Visit is both name order and date order (-2, +1, +3 days), so this check
        // does not tell which key sortBy=1 uses.
        var byStatus = (await admin.Client.Send(Get, $"{A}/get-activities-by-status/{statuses["Open"]}?sortBy=1")).Data();
        Assert.Equal(["Call", "Email", "Visit"], byStatus.GetProperty("data").EnumerateArray().Select(a => a.GetProperty("name").GetString()));

        // The key stays "Email" in ids, although the activity is renamed to Mail here.
        Assert.Equal(200, (await admin.Client.Send(Put, $"{A}/{ids["Email"]}", new { name = "Mail", date = DateTime.UtcNow.AddDays(5), dealId = board.DealIds[1], userIds = new[] { admin.UserId } })).Status);
        var mail = f.Db(db => db.Activities.Include(a => a.ActivityUsers).First(a => a.Id == ids["Email"]));
        Assert.Equal(("Mail", board.DealIds[1], admin.UserId), (mail.Name!, mail.DealId!.Value, mail.ActivityUsers!.Single().UserId));
        Assert.Equal(404, (await admin.Client.Send(Put, $"{A}/{Guid.NewGuid()}", new { name = "x", date = DateTime.UtcNow })).Status);

        Assert.Equal(200, (await admin.Client.Send(Put, $"{A}/close-activity?Id={ids["Call"]}")).Status);
        Assert.Equal(statuses["Closed"], f.Db(db => db.Activities.First(a => a.Id == ids["Call"]).ActivityStatusId));
        var closed = (await admin.Client.Send(Get, $"{A}/get-closed-activities?showAllClosed=true")).Data();
        Assert.Equal((1, "Call"), (closed.GetProperty("closedCount").GetInt32(), closed.GetProperty("closedActivities")[0].GetProperty("activityName").GetString()));
        Assert.Equal(200, (await admin.Client.Send(Put, $"{A}/open-activity?Id={ids["Call"]}")).Status);
        Assert.Equal(statuses["Open"], f.Db(db => db.Activities.First(a => a.Id == ids["Call"]).ActivityStatusId));

        var waiting = new ActivityStatus { Name = "Waiting", Color = "#00f", StatusType = Utils.Enums.ActivityStatusType.Queued, UserId = admin.UserId };
        f.Db(db => { db.ActivityStatuses.Add(waiting); return db.SaveChanges(); });
        Assert.Equal(200, (await admin.Client.Send(Put, $"{A}/update-status/{ids["Visit"]}?statusId={waiting.Id}")).Status);
        Assert.Equal(["Visit"], (await admin.Client.Send(Get, $"{A}/get-activities-by-status/{waiting.Id}")).Data().GetProperty("data").EnumerateArray().Select(a => a.GetProperty("name").GetString()));
        // Deleting a status moves its activities to the status named in the query.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"{A}/delete-activity-status/{waiting.Id}?statusId={statuses["Open"]}")).Status);
        Assert.Equal(statuses["Open"], f.Db(db => db.Activities.First(a => a.Id == ids["Visit"]).ActivityStatusId));
        Assert.False(f.Db(db => db.ActivityStatuses.Any(s => s.Id == waiting.Id)));

        Assert.Equal(200, (await admin.Client.Send(Delete, $"{A}/delete/{ids["Visit"]}")).Status);
        Assert.False(f.Db(db => db.Activities.Any(a => a.Id == ids["Visit"])));
        Assert.Equal(404, (await admin.Client.Send(Delete, $"{A}/delete/{ids["Visit"]}")).Status);
        // Three entries for Call: creation, close and reopen. Newest comes first, so the reopen is
        // at index 0.
        var logs = (await admin.Client.Send(Get, $"/api/activity/log/{ids["Call"]}")).Data();
        Assert.Equal(3, logs.GetArrayLength());
        Assert.Contains("updated from Closed to Open", logs[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task The_activity_dropdowns_list_the_account_pipelines_deals_users_and_teams()
    {
        var admin = await f.AdminAsync();
        // A fresh account has no pipelines and no other users yet, so both lists answer 404.
        Assert.Equal(404, (await admin.Client.Send(Get, $"{A}/get-pipelines-deals-DDL")).Status);
        Assert.Equal(404, (await admin.Client.Send(Get, $"{A}/get-users-teams-DDL")).Status);
        var board = f.Deals(admin.UserId, 2, "Support " + Guid.NewGuid().ToString("N")[..6]);
        var child = new Pipeline { Name = "Child", UserId = admin.UserId, ParentId = board.PipelineId };
        f.Db(db => { db.Pipelines.Add(child); return db.SaveChanges(); });
        var member = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, null));
        await admin.Client.Send(Post, "/api/teams", new { name = "Desk", userIds = new[] { member.UserId } });

        var ddl = (await admin.Client.Send(Get, $"{A}/get-pipelines-deals-DDL")).Data();
        // The child pipeline is nested under its parent, not listed as a second top-level entry.
        Assert.Equal(1, ddl.GetArrayLength());
        Assert.Equal(["Deal 1", "Deal 2"], Names(ddl[0].GetProperty("deals"), "label"));
        Assert.Equal("Child", ddl[0].GetProperty("childPipelines")[0].GetProperty("label").GetString());
        var people = (await admin.Client.Send(Get, $"{A}/get-users-teams-DDL")).Data();
        Assert.Equal((member.UserId, "Desk"), (people.GetProperty("users")[0].GetProperty("id").GetGuid(), people.GetProperty("teams")[0].GetProperty("name").GetString()));
        var tickets = (await admin.Client.Send(Get, $"{A}/get-pipline-deals-ddl")).Data();
        Assert.Equal(2, tickets.EnumerateArray().First(p => p.GetProperty("id").GetGuid() == board.PipelineId).GetProperty("tickets").GetArrayLength());
    }

    [Fact]
    public async Task Activity_attachments_notes_and_tasks_are_added_listed_changed_and_deleted()
    {
        var admin = await f.AdminAsync();
        var id = (await Activities(f, admin, admin.UserId, ("Demo", 1, null)))["Demo"];
        const string T = "/api/activity/task", N = "/api/activity/note", F = "/api/activity/attachment";

        Assert.Equal(200, (await admin.Client.Send(Post, T, new { activityId = id.ToString(), name = "Slides" })).Status);
        // The name check ignores case, so "slides" clashes with "Slides".
        Assert.Equal(409, (await admin.Client.Send(Post, T, new { activityId = id.ToString(), name = "slides" })).Status);
        Assert.Equal(400, (await admin.Client.Send(Post, T, new { activityId = id.ToString() })).Status);
        var taskId = f.Db(db => db.ActivityTasks.First(t => t.ActivityId == id).Id);
        Assert.Equal(200, (await admin.Client.Send(Put, $"{T}/{taskId}", new { activityId = id.ToString(), name = "Slides v2", isChecked = true })).Status);
        var tasks = (await admin.Client.Send(Get, $"{T}/{id}?search=v2")).Data();
        Assert.Equal(("Slides v2", true), (tasks.GetProperty("data")[0].GetProperty("name").GetString(), tasks.GetProperty("data")[0].GetProperty("isChecked").GetBoolean()));
        Assert.Equal(["Slides v2"], Names((await admin.Client.Send(Get, $"{T}/{id}")).Data().GetProperty("data")));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"{T}/{taskId}")).Status);
        // With no task left, a list that matches nothing answers 404 rather than an empty page.
        Assert.Equal(404, (await admin.Client.Send(Get, $"{T}/{id}?search=x")).Status);

        Assert.Equal(200, (await admin.Client.Send(Post, N, new { activityId = id.ToString(), note = "First call went well" })).Status);
        Assert.Equal(400, (await admin.Client.Send(Post, N, new { note = "no activity" })).Status);
        var noteId = f.Db(db => db.Notes.First(n => n.ActivityId == id).Id);
        Assert.Equal(200, (await admin.Client.Send(Put, $"{N}/{noteId}", new { note = "Second call too" })).Status);
        Assert.Equal("Second call too", (await admin.Client.Send(Get, $"{N}/{id}?search=second")).Data().GetProperty("data")[0].GetProperty("note").GetString());
        Assert.Equal(["Second call too"], Names((await admin.Client.Send(Get, $"{N}/{id}")).Data().GetProperty("data"), "note"));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"{N}/{noteId}")).Status);
        Assert.Equal(404, (await admin.Client.Send(Delete, $"{N}/{noteId}")).Status);

        Assert.Equal(200, (await admin.Client.Upload(Post, F, "ActivityId", id, "agenda.txt", "1. hello")).Status);
        var fileId = f.Db(db => db.Attachments.First(a => a.ActivityId == id).Id);
        var files = (await admin.Client.Send(Get, $"{F}/{id}")).Data();
        Assert.Equal("agenda.txt", files.GetProperty("data")[0].GetProperty("fileName").GetString());
        var link = (await admin.Client.Send(Get, $"{F}/download/{fileId}")).Data().GetString()!;
        var path = f.Db(db => db.Attachments.First(a => a.Id == fileId).FilePath!);
        // Objects are stored under activity-attachments/ as a 36-character Guid, an underscore and
        // the uploaded file name.
        Assert.Matches("^activity-attachments/[0-9a-f-]{36}_agenda.txt$", path);
        Assert.Contains("/" + path + "?", link);
        // The storage stub keeps each object as a file named by its escaped object path, so the
        // slash becomes %2F.
        var stored = "/tmp/obnora-stubs/gcs/data/obnora/" + Uri.EscapeDataString(path);
        Assert.Equal("1. hello", File.ReadAllText(stored));
        Assert.Equal(200, (await admin.Client.Upload(Put, $"{F}?Id={fileId}", "ActivityId", id, "agenda2.txt", "2. bye")).Status);
        Assert.Equal("agenda2.txt", f.Db(db => db.Attachments.First(a => a.Id == fileId).FileName));
        // Re-read because the stored path carries the file name, which the replace changed.
        stored = "/tmp/obnora-stubs/gcs/data/obnora/" + Uri.EscapeDataString(f.Db(db => db.Attachments.First(a => a.Id == fileId).FilePath!));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"{F}?Id={fileId}&ActivityId={id}")).Status);
        Assert.False(f.Db(db => db.Attachments.Any(a => a.Id == fileId)));
        // Deleting the attachment removes the stored object as well.
        Assert.False(File.Exists(stored));

        var log = (await admin.Client.Send(Get, $"/api/activity/log/{id}")).Data();
        // 10 matches one entry for the creation plus one for each successful task, note and
        // attachment change (add, update, delete: 3 each). The refused requests add nothing.
        Assert.Equal(10, log.GetArrayLength());
    }

    [Fact]
    public async Task Activity_notes_are_listed_in_the_requested_order()
    {
        var admin = await f.AdminAsync();
        var id = (await Activities(f, admin, admin.UserId, ("Demo", 1, null)))["Demo"];
        foreach (var note in new[] { "First", "Second" })
            Assert.Equal(200, (await admin.Client.Send(Post, "/api/activity/note", new { activityId = id.ToString(), note })).Status);
        // sortBy=1 puts First before Second and 2 reverses it. "First" also sorts before "Second"
        // by name, so this does not tell creation order from name order.
        async Task<string[]> Notes(int sortBy) => (await admin.Client.Send(Get, $"/api/activity/note/{id}?sortBy={sortBy}")).Data().GetProperty("data").EnumerateArray().Select(n => n.GetProperty("note").GetString()!).ToArray();
        Assert.Equal(["First", "Second"], await Notes(1));
        Assert.Equal(["Second", "First"], await Notes(2));
    }
}
