/*
 * Integration tests for pipelines, their boards and deal types, sent over HTTP through the shared
 * factory and checked by reading the database. The static helpers Board, NewPipeline and Boards
 * also build the desks in DealTests, so changing their shape affects both files. Each test signs
 * in a fresh admin, so names only need to be unique within one account. The tests cover creating,
 * listing, pinning, reordering, cloning, updating and soft-deleting pipelines, moving and deleting
 * boards with their deals moved elsewhere, returning 404 to other accounts, and keeping deal type
 * names unique.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using static obnora.Tests.Http;

namespace obnora.Tests.Deals;

// PipelineController, PipelineBoardController and DealTypeController.
public class PipelineTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// Builds one board in the shape the pipelines POST accepts. A board named exactly "Closed"
    /// gets boardType 2 and every other name gets 3; for example, Board("Doing", 1) gives index 1
    /// and boardType 3.
    /// </summary>
    public static object Board(string name, int index) => new { index, name, color = "#123456", expectedTime = "2", boardType = name == "Closed" ? 2 : 3 };

    /// <summary>
    /// Overload for a pipeline with no teams.
    /// </summary>
    public static Task<Guid> NewPipeline(ObnoraFactory f, Signed admin, string name, params string[] boards) => NewPipeline(f, admin, name, new Guid[0], boards);

    public static async Task<Guid> NewPipeline(ObnoraFactory f, Signed admin, string name, Guid[] teamIds, params string[] boards)
    {
        // The indexed Select gives each board its position as index, so Boards later returns them
        // in the order passed.
        var (status, body) = await admin.Client.Send(Post, "/api/pipelines", new { name, boards = boards.Select((b, i) => Board(b, i)), teamIds, userIds = new Guid[0] });
        Assert.True(status == 200, body.ToString());
        // The id is read by name and owner, so a name must be unique per admin.
        return f.Db(db => db.Pipelines.Single(p => p.Name == name && p.UserId == admin.UserId).Id);
    }

    /// <summary>
    /// Leaves out boards marked IsDeleted and orders the rest by Index; callers treat the array
    /// position as the board's place in the pipeline.
    /// </summary>
    public static Guid[] Boards(ObnoraFactory f, Guid pipelineId) =>
        f.Db(db => db.Boards.Where(b => b.PipelineId == pipelineId && !b.IsDeleted).OrderBy(b => b.Index).Select(b => b.Id).ToArray());

    [Fact]
    public async Task Pipelines_are_created_listed_pinned_reordered_cloned_updated_and_deleted()
    {
        var admin = await f.AdminAsync();
        var team = new obnora.Models.Team { Name = "Field", UserId = admin.UserId };
        f.Db(db => { db.Teams.Add(team); return db.SaveChanges(); });
        // A pipeline with one team and two boards.
        var id = await NewPipeline(f, admin, "Sales", new[] { team.Id }, "New", "Won");
        // The same name for the same admin gives 409 even with no boards, and the first pipeline
        // still has its 2 boards.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/pipelines", new { name = "Sales", boards = new object[0], teamIds = new Guid[0], userIds = new Guid[0] })).Status);
        Assert.Equal(2, Boards(f, id).Length);

        var (status, body) = await admin.Client.Send(Get, "/api/pipelines");
        Assert.Equal(200, status);
        Assert.Contains("Sales", body.GetProperty("data").ToString());
        // The board view also answers with workMode Status and no paging or search.
        Assert.Equal(200, (await admin.Client.Send(Get, $"/api/pipelines/{id}?workMode=Status&pipelineDealSearchFilterBy=None")).Status);
        (status, body) = await admin.Client.Send(Get, $"/api/pipelines/pipeline-details/{id}");
        Assert.Equal((200, 2), (status, body.GetProperty("data").GetProperty("boards").GetArrayLength()));
        Assert.Equal(200, (await admin.Client.Send(Get, "/api/pipelines/pipeline-DDL")).Status);
        (status, body) = await admin.Client.Send(Get, $"/api/pipelines/pipeline-teams-DDL/{id}");
        // The team list for the pipeline contains the team it was created with.
        Assert.Equal((200, team.Id), (status, body.GetProperty("data")[0].GetProperty("teamId").GetGuid()));
        Assert.Equal(200, (await admin.Client.Send(Get, $"/api/pipelines/get-activities-count/{id}")).Status);
        // The activity count answers with or without a searchQuery.
        Assert.Equal(200, (await admin.Client.Send(Get, $"/api/pipelines/get-pipeline-activities-count/{id}?searchQuery=a&pipelineDealSearchFilterBy=None")).Status);
        Assert.Equal(200, (await admin.Client.Send(Get, $"/api/pipelines/get-pipeline-activities-count/{id}?pipelineDealSearchFilterBy=None")).Status);

        // The pin and the index are kept per user in UserPipelineSettings, and index 4 is stored
        // just as given.
        Assert.Equal(200, (await admin.Client.Send(Put, "/api/pipelines/edit-pin", new { pipelineId = id, isPin = true })).Status);
        Assert.True(f.Db(db => db.UserPipelineSettings.Single(s => s.PipelineId == id && s.UserId == admin.UserId).IsPin));
        Assert.Equal(200, (await admin.Client.Send(Put, "/api/pipelines/update-pipeline-index", new[] { new { pipelineId = id, index = 4 } })).Status);
        Assert.Equal(4, f.Db(db => db.UserPipelineSettings.Single(s => s.PipelineId == id).Index));

        // A clone is named with " (1)" after the source name and copies both of its boards.
        Assert.Equal(200, (await admin.Client.Send(Post, $"/api/pipelines/clone/{id}")).Status);
        var clone = f.Db(db => db.Pipelines.Single(p => p.Name == "Sales (1)"));
        Assert.Equal(2, Boards(f, clone.Id).Length);

        var boards = Boards(f, id);
        // Boards that carry their id are renamed in place. The entry with Guid.Empty becomes a new
        // board, so the pipeline ends up with Lead, Won and Lost in index order.
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/pipelines/{id}", new
        {
            pipelineId = id, name = "Sales EU",
            boards = new object[] { new { id = boards[0], index = 0, name = "Lead", color = "#000", expectedTime = "1" }, new { id = boards[1], index = 1, name = "Won", color = "#0f0", expectedTime = "1" },
                new { id = Guid.Empty, index = 2, name = "Lost", color = "#f00", expectedTime = "1" } },
            teamIds = new Guid[0], userIds = new Guid[0]
        })).Status);
        Assert.Equal("Sales EU", f.Db(db => db.Pipelines.Single(p => p.Id == id).Name));
        Assert.Equal(new[] { "Lead", "Won", "Lost" }, f.Db(db => db.Boards.Where(b => b.PipelineId == id && !b.IsDeleted).OrderBy(b => b.Index).Select(b => b.Name).ToArray()));

        // Deleting is soft: the row stays with IsDeleted set and can only be seen through
        // IgnoreQueryFilters.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/pipelines/{clone.Id}")).Status);
        Assert.True(f.Db(db => db.Pipelines.IgnoreQueryFilters().Single(p => p.Id == clone.Id).IsDeleted));
    }

    // a pipeline made without a team list; a child of a pipeline that holds no deals takes the parent's boards
    [Fact]
    public async Task Pipelines_are_created_without_teams_and_from_a_parent_without_deals()
    {
        var admin = await f.AdminAsync();
        // The teamIds property is left out of the body entirely.
        var (status, body) = await admin.Client.Send(Post, "/api/pipelines", new { name = "No teams", boards = new[] { Board("Open", 0), Board("Closed", 1) }, userIds = new Guid[0] });
        Assert.True(status == 200, body.ToString());
        var parent = f.Db(db => db.Pipelines.Single(p => p.Name == "No teams" && p.UserId == admin.UserId).Id);
        (status, body) = await admin.Client.Send(Post, "/api/pipelines", new { name = "Child", parentPipelineId = parent, boards = new object[0], teamIds = new Guid[0], userIds = new Guid[0] });
        Assert.True(status == 200, body.ToString());
        Assert.Equal(2, Boards(f, f.Db(db => db.Pipelines.Single(p => p.Name == "Child" && p.UserId == admin.UserId).Id)).Length);
    }

    [Fact]
    public async Task Boards_are_moved_renamed_cloned_and_deleted()
    {
        var admin = await f.AdminAsync();
        var id = await NewPipeline(f, admin, "Support", "Open", "Doing", "Done");
        var b = Boards(f, id);

        // The route takes each board's new index; it answers 204, and Boards then returns the new
        // order b[2], b[0], b[1].
        var res = await admin.Client.Send(Put, $"/api/pipelines/{id}/board-positions", new { boards = new[] { new { boardId = b[2], boardIndex = 0 }, new { boardId = b[0], boardIndex = 1 }, new { boardId = b[1], boardIndex = 2 } } });
        Assert.Equal(204, res.Status);
        Assert.Equal(new[] { b[2], b[0], b[1] }, Boards(f, id));

        Assert.Equal(200, (await admin.Client.Send(Put, "/api/pipelines/update-board", new { boardId = b[0], name = "Queued" })).Status);
        Assert.Equal("Queued", f.Db(db => db.Boards.Single(x => x.Id == b[0]).Name));

        // The clone of b[0], which now sits at index 1, is named "Queued (1)" and placed at index
        // 2, the slot after it.
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/pipelines/board-clone", new { boardId = b[0] })).Status);
        var cloned = f.Db(db => db.Boards.Single(x => x.PipelineId == id && x.Name == "Queued (1)"));
        Assert.Equal(2, cloned.Index);

        // its deal goes to the target board, which stands after it; an empty board needs no target
        var deal = await DealTests.NewDeal(f, new DealTests.Desk(admin, id, b[2], b[0], b[1]), "On the clone", cloned.Id);
        // Deleting the clone with a moveToBoardId leaves 3 boards and moves its deal to b[1],
        // whose page count becomes 1.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/pipelines/board-delete?deleteBoardId={cloned.Id}&moveToBoardId={b[1]}")).Status);
        Assert.Equal(3, Boards(f, id).Length);
        Assert.Equal(b[1], f.Db(db => db.Deals.Single(x => x.Id == deal).BoardId));
        var (status, body) = await admin.Client.Send(Get, $"/api/deals/get-deals-by-board/{b[1]}?pageNumber=1&pageSize=5&pipelineId={id}");
        Assert.Equal((200, 1), (status, body.GetProperty("data").GetProperty("count").GetInt32()));
        // b[2] holds no deals, so it is deleted without a target, leaving b[0] then b[1].
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/pipelines/board-delete?deleteBoardId={b[2]}")).Status);
        Assert.Equal(new[] { b[0], b[1] }, Boards(f, id));

        // PipelineBoardController
        Assert.Equal(200, (await admin.Client.Send(Get, $"/api/pipeline-boards/{id}")).Status);
        Assert.Equal(200, (await admin.Client.Send(Get, $"/api/pipeline-boards/get-board/{b[1]}")).Status);
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/pipeline-boards/{b[1]}", new { id = b[1], name = "Working" })).Status);
        Assert.Equal("Working", f.Db(db => db.Boards.Single(x => x.Id == b[1]).Name));
        // The board controller deletes b[0] by its id.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/pipeline-boards/{b[0]}")).Status);
    }

    // a board of another account's pipeline is not cloned, renamed, moved, read or deleted
    [Fact]
    public async Task Boards_of_another_account_are_not_cloned_renamed_or_moved()
    {
        var admin = await f.AdminAsync();
        var id = await NewPipeline(f, admin, "Theirs", "Open");
        var other = await f.AdminAsync();
        // Every call by the second admin gives 404, and Boards is read fresh for each call.
        Assert.Equal(404, (await other.Client.Send(Post, "/api/pipelines/board-clone", new { boardId = Boards(f, id)[0] })).Status);
        Assert.Equal(404, (await other.Client.Send(Put, "/api/pipelines/update-board", new { boardId = Boards(f, id)[0], name = "Mine" })).Status);
        Assert.Equal(404, (await other.Client.Send(Put, $"/api/pipelines/{id}/board-positions", new { boards = new[] { new { boardId = Boards(f, id)[0], boardIndex = 5 } } })).Status);
        Assert.Equal(404, (await other.Client.Send(Get, $"/api/pipeline-boards/{id}")).Status);
        Assert.Equal(404, (await other.Client.Send(Get, $"/api/pipeline-boards/get-board/{Boards(f, id)[0]}")).Status);
        Assert.Equal(404, (await other.Client.Send(Put, $"/api/pipeline-boards/{Boards(f, id)[0]}", new { id = Boards(f, id)[0], name = "Mine" })).Status);
        Assert.Equal(404, (await other.Client.Send(Delete, $"/api/pipeline-boards/{Boards(f, id)[0]}")).Status);
        // The single board left shows that nothing was cloned or deleted.
        Assert.Single(Boards(f, id));
    }

    [Fact]
    public async Task Deal_types_are_added_listed_updated_and_deleted()
    {
        var admin = await f.AdminAsync();
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/deal/type/add", new { name = "Upsell" })).Status);
        // The type is found by name alone, since "Upsell" is made only here.
        var id = f.Db(db => db.DealTypes.Single(t => t.Name == "Upsell").Id);
        Assert.Equal(200, (await admin.Client.Send(Get, "/api/deal/type/get-types?page=1&pageSize=10")).Status);
        Assert.Equal(200, (await admin.Client.Send(Get, "/api/deal/type/get-types-DDL")).Status);
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/deal/type/update/{id}", new { name = "Renewal" })).Status);
        Assert.Equal("Renewal", f.Db(db => db.DealTypes.Single(t => t.Id == id).Name));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/deal/type/delete/{id}")).Status);
    }

    // a deal type's name is unique within its account: an update may keep it or change its case, another account may use it too
    [Fact]
    public async Task Deal_type_names_are_unique_within_an_account()
    {
        var admin = await f.AdminAsync();
        var other = await f.AdminAsync();
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/deal/type/add", new { name = "Support" })).Status);
        Assert.Equal(200, (await other.Client.Send(Post, "/api/deal/type/add", new { name = "Support" })).Status);
        // Within one account the check ignores case, so "support" clashes with "Support"; the
        // other account's "Support" was accepted just before.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/deal/type/add", new { name = "support" })).Status);
        var id = f.Db(db => db.DealTypes.Single(t => t.Name == "Support" && t.UserId == admin.UserId).Id);
        // Renaming a type to a case variant of its own name is allowed, so an update does not
        // clash with itself.
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/deal/type/update/{id}", new { name = "SUPPORT" })).Status);
        Assert.Equal("SUPPORT", f.Db(db => db.DealTypes.Single(t => t.Id == id).Name));
    }
}
