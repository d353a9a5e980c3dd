using Hangfire;
using obnora.Models;
using static obnora.Tests.Http;

namespace obnora.Tests.Deals;

// Board and deal positions, account scope and pipeline visibility.
public class DealRuleTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Board_and_deal_positions_keep_to_their_pipeline()
    {
        var desk = await DealTests.NewDesk(f);
        var other = await PipelineTests.NewPipeline(f, desk.Admin, "Other", "Elsewhere");
        var c = desk.Admin.Client;
        var foreign = PipelineTests.Boards(f, other)[0];
        var before = PipelineTests.Boards(f, desk.Pipeline);

        // a board of another pipeline: 409 and nothing moves; an unknown first board: 404
        Assert.Equal(409, (await c.Send(Put, $"/api/pipelines/{desk.Pipeline}/board-positions", new { boards = new[] { new { boardId = desk.Closed, boardIndex = 0 }, new { boardId = foreign, boardIndex = 1 } } })).Status);
        // The first entry names a board of this pipeline, so an unchanged board list shows that
        // the whole request was refused, not just the foreign entry.
        Assert.Equal(before, PipelineTests.Boards(f, desk.Pipeline));
        // An unknown board gives 404, not the 409 given for a board that exists but belongs to
        // another pipeline.
        Assert.Equal(404, (await c.Send(Put, $"/api/pipelines/{desk.Pipeline}/board-positions", new { boards = new[] { new { boardId = Guid.NewGuid(), boardIndex = 0 } } })).Status);

        // deal positions: the listed order is kept per board; a deal that does not exist is refused ([DealExists]); a move is logged
        var a = await DealTests.NewDeal(f, desk, "A");
        var b = await DealTests.NewDeal(f, desk, "B");
        // The unknown deal is refused with 400 before any position is written.
        Assert.Equal(400, (await c.Send(Put, $"/api/deals/{desk.Pipeline}/position", new { pipelinesId = desk.Pipeline, boards = new[] { new { boardId = desk.Open, deals = new[] { new { dealId = Guid.NewGuid() } } } } })).Status);
        // The route id is the pipeline. Listing a under Doing moves it off Open, the board it was
        // created on.
        Assert.Equal(204, (await c.Send(Put, $"/api/deals/{desk.Pipeline}/position", new { pipelinesId = desk.Pipeline, boards = new object[] { new { boardId = desk.Open, deals = new[] { new { dealId = b } } }, new { boardId = desk.Doing, deals = new[] { new { dealId = a } } } } })).Status);
        Assert.Equal((desk.Doing, 0, desk.Doing), f.Db(db => (db.Deals.Single(d => d.Id == a).BoardId, db.Deals.Single(d => d.Id == b).Index, db.Deals.Single(d => d.Id == a).BoardId)));
        // MovedFromId keeps the board the deal left, here Open.
        Assert.Equal(desk.Open, f.Db(db => db.Deals.Single(d => d.Id == a).MovedFromId));
        Assert.Contains("Status changed from", f.Db(db => string.Join(" ", db.DealLogs.Where(l => l.DealId == a).Select(l => l.Text))));
        // The pipeline id in the route is checked even when there is nothing to move.
        Assert.Equal(404, (await c.Send(Put, $"/api/deals/{Guid.NewGuid()}/position", new { pipelinesId = desk.Pipeline, boards = new object[0] })).Status);
    }

    [Fact]
    public async Task Another_account_cannot_reach_the_deals_and_sub_users_see_the_pipelines_they_may()
    {
        var desk = await DealTests.NewDesk(f);
        var deal = await DealTests.NewDeal(f, desk, "Private");
        var stranger = await f.AdminAsync();
        // (the by-board route answers HTTP 200 and puts its status in the body)
        Assert.Equal(404, (await stranger.Client.Send(Get, $"/api/deals/get-deals-by-board/{desk.Open}?pageNumber=1&pageSize=5")).Body.GetProperty("statusCode").GetInt32());
        // Another account's deal answers 404, as if it did not exist.
        Assert.Equal(404, (await stranger.Client.Send(Put, "/api/deals/move-to-board", new { dealId = deal, boardId = desk.Doing, pipelineId = desk.Pipeline })).Status);
        Assert.Equal(404, (await stranger.Client.Send(Get, $"/api/pipelines/{desk.Pipeline}?searchQuery=a&workMode=Status&pipelineDealSearchFilterBy=None")).Body.GetProperty("statusCode").GetInt32());
        // The refused move left the deal on its board.
        Assert.Equal(desk.Open, f.Db(db => db.Deals.Single(d => d.Id == deal).BoardId));

        // sub-users (Pipelines and Tickets visibility): Self sees the pipelines assigned to them, Team also those of their teams
        async Task<Guid> Role(string visibility)
        {
            // Every module gets full rights, so only the Pipelines and Tickets visibility differs
            // between the two roles.
            var modules = f.Db(db => db.AppModules.Select(m => new { m.Id, m.Name }).ToList());
            // The fixture database is shared by the class, so the random suffix keeps the Single
            // lookup below to exactly one role.
            var name = "R " + Guid.NewGuid().ToString("N")[..6];
            Assert.Equal(200, (await desk.Admin.Client.Send(Post, "/api/roles", new
            {
                name, appmodulelists = modules.Select(m => new { appModuleId = m.Id, isView = true, isCreate = true, isUpdate = true, isDelete = true, visibilityLevel = m.Name is "Pipelines" or "Tickets" ? visibility : "All" })
            })).Status);
            return f.Db(db => db.Roles.Single(r => r.Name == name).Id);
        }
        var self = await f.SignInAsync(TestAccounts.NewUser(desk.Admin.UserId, await Role("Self")));
        var teamUser = await f.SignInAsync(TestAccounts.NewUser(desk.Admin.UserId, await Role("Team")));
        var team = new Team { Name = "Support", UserId = desk.Admin.UserId };
        // Only teamUser joins the team; the Self user belongs to no team.
        f.Db(db => { db.Teams.Add(team); db.UserTeams.Add(new UserTeam { TeamId = team.Id, UserId = teamUser.UserId }); return db.SaveChanges(); });
        // "Mine" reaches the Self user directly. "Ours" below reaches teamUser only through the
        // team.
        Assert.Equal(200, (await desk.Admin.Client.Send(Post, "/api/pipelines", new { name = "Mine", boards = new[] { PipelineTests.Board("New", 0) }, teamIds = new Guid[0], userIds = new[] { self.UserId } })).Status);
        Assert.Equal(200, (await desk.Admin.Client.Send(Post, "/api/pipelines", new { name = "Ours", boards = new[] { PipelineTests.Board("New", 0) }, teamIds = new[] { team.Id }, userIds = new Guid[0] })).Status);

        // Names are sorted, so the checks do not depend on the order the route returns.
        static string[] Names(System.Text.Json.JsonElement body) => body.GetProperty("data").EnumerateArray().Select(p => p.GetProperty("name").GetString()!).Order().ToArray();
        var (status, body) = await self.Client.Send(Get, "/api/import-deals/get-pipelines-list");
        Assert.Equal(200, status);
        Assert.Equal(new[] { "Mine" }, Names(body));
        (status, body) = await teamUser.Client.Send(Get, "/api/import-deals/get-pipelines-list");
        Assert.Equal(200, status);
        Assert.Equal(new[] { "Ours" }, Names(body));
        (status, body) = await desk.Admin.Client.Send(Get, "/api/import-deals/get-pipelines-list");
        // The admin sees all three: the desk pipeline, "Mine" and "Ours".
        Assert.Equal(3, body.GetProperty("data").GetArrayLength());

        // in the board view a Self sub-user counts only the deals assigned to them
        var view = $"/api/pipelines/{desk.Pipeline}?displayType=grid&searchQuery=a&workMode=Default&pipelineDealSearchFilterBy=None";
        // The deal counts are summed over all boards of the grid.
        int Count(System.Text.Json.JsonElement b) => b.GetProperty("data").GetProperty("responseGrid").GetProperty("boards").EnumerateArray().Sum(x => x.GetProperty("dealCount").GetInt32());
        Assert.Equal(1, Count((await desk.Admin.Client.Send(Get, view)).Body));
        Assert.Equal(0, Count((await self.Client.Send(Get, view)).Body));
        // The deal is assigned directly while the desk pipeline itself stays unassigned. That is
        // enough for the Self user to count it.
        f.Db(db => { db.DealUsers.Add(new DealUser { DealId = deal, UserId = self.UserId }); return db.SaveChanges(); });
        Assert.Equal(1, Count((await self.Client.Send(Get, view)).Body));
    }
}

/// <summary>
/// The test reads and requeues jobs through the static JobStorage.Current. The collection keeps it
/// from running alongside other tests that use it.
/// </summary>
[Collection("Statics")]
public class ScheduledCloseTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task A_mail_ticket_moved_to_Closed_is_closed_by_the_scheduled_job()
    {
        var desk = await DealTests.NewDesk(f);
        var deal = await DealTests.NewDeal(f, desk, "Mail ticket");
        f.Db(db =>
        {
            // A mail account is linked to the desk pipeline, so the move to Closed schedules the
            // close checked below.
            db.Emails.Add(new Email { UserEmail = "desk@obnora.test", PipelineId = desk.Pipeline, UserId = desk.Admin.UserId, AccessToken = "token" });
            var d = db.Deals.Single(x => x.Id == deal);
            // HasNewMessage starts true so the wait loop can see the job clear it.
            d.LinkedMessageId = "m1"; d.LinkedConversationId = "c1"; d.HasNewMessage = true;
            return db.SaveChanges();
        });
        // The position route moves to Closed without a remark, unlike move-to-board.
        Assert.Equal(204, (await desk.Admin.Client.Send(Put, $"/api/deals/{desk.Pipeline}/position", new { pipelinesId = desk.Pipeline, boards = new[] { new { boardId = desk.Closed, deals = new[] { new { dealId = deal } } } } })).Status);

        // the close is scheduled a minute ahead; run it now
        var scheduled = JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, 50)
            .Single(j => j.Value.Job.Method.Name == "MarkThemClosed" && (string)j.Value.Job.Args[3] == deal.ToString());
        // The move only schedules the close; the ticket is not closed yet.
        Assert.Null(f.Db(db => db.Deals.Single(d => d.Id == deal).TicketClosedAt));
        // Requeue moves the scheduled job to the queue so it runs now instead of a minute later.
        Assert.True(BackgroundJob.Requeue(scheduled.Key));
        // The loop waits at most 200 × 250 ms = 50 s, then the asserts below decide.
        for (var i = 0; i < 200 && f.Db(db => db.Deals.Single(d => d.Id == deal).HasNewMessage); i++) await Task.Delay(250);
        var closed = f.Db(db => db.Deals.Single(d => d.Id == deal));
        Assert.Equal((false, true), (closed.HasNewMessage, closed.TicketClosedAt != null));
        Assert.Contains("scheduled close", f.Db(db => string.Join(" ", db.DealLogs.Where(l => l.DealId == deal).Select(l => l.Text))));
    }
}
