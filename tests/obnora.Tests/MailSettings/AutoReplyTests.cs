/*
 * Drives both auto-reply APIs over HTTP as a signed-in admin, then checks the rows they leave
 * behind through f.Db. The first test walks the older API, where templates hang off a category
 * that carries status conditions. The second walks the newer API, where posting a template creates
 * its category and its board conditions in one call. Each of those two tests also signs in a
 * second admin and expects 404 when that admin aims at the first admin's pipeline. The third test
 * pins how the board read treats a ticket-creation template.
 */
using Microsoft.EntityFrameworkCore;
using static obnora.Tests.Http;

namespace obnora.Tests.MailSettings;

// AutoReplyController (api/old-implementation-auto-reply) and AutoReplyNewController (api/auto-reply).
public class AutoReplyTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Old_auto_reply_categories_and_templates_are_created_listed_updated_toggled_and_deleted()
    {
        var admin = await f.AdminAsync();
        var (pipeline, _) = Seed.Pipeline(f, admin.UserId, "Open");
        // The same anonymous object is used to create and, through a with-expression, to update,
        // so both requests share one shape. The replacement conditions array must have the same
        // element shape to be assignable.
        var category = new { title = "Closing", triggerPoint = 1, actionDelay = "00:05", autoReplyCategoryConditionRequests = new[] { new { statusKey = "Board", statusValue = "Closed" } } };
        var (status, created) = await admin.Client.Send(Post, "/api/old-implementation-auto-reply/categories", category);
        Assert.Equal(200, status);
        var id = created.GetProperty("data").GetProperty("id").GetGuid();
        Assert.Equal("Closing", (await admin.Client.Send(Get, "/api/old-implementation-auto-reply/categories")).Body.GetProperty("data")[0].GetProperty("title").GetString());
        // The first condition's id is kept so that a later check can prove the update removed the
        // old condition row rather than editing it in place.
        var condition = (await admin.Client.Send(Get, $"/api/old-implementation-auto-reply/categories/{id}")).Body.GetProperty("data").GetProperty("conditions")[0].GetProperty("id").GetGuid();
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/old-implementation-auto-reply/categories/{id}", category with
            { actionDelay = "01:00", autoReplyCategoryConditionRequests = new[] { new { statusKey = "Board", statusValue = "Won" } } })).Status);
        var saved = f.Db(db => db.AutoReplyCategories.Include(c => c.AutoReplyCategoryConditions).Single(c => c.Id == id));
        // Single() also proves the update left exactly one condition, the Won one, instead of
        // adding it beside Closed.
        Assert.Equal(("01:00", "Won"), (saved.ActionDelay, saved.AutoReplyCategoryConditions!.Single().StatusValue));
        Assert.False(f.Db(db => db.AutoReplyCategoryConditions.Any(c => c.Id == condition)));

        var template = new { pipelineId = pipeline, categoryId = id, title = "Bye", body = "Ticket {{ticket_id}} closed" };
        (status, created) = await admin.Client.Send(Post, "/api/old-implementation-auto-reply/templates", template);
        Assert.Equal(200, status);
        var tid = created.GetProperty("data").GetProperty("id").GetGuid();
        var other = await f.AdminAsync(); // another account's template names no pipeline of this account
        // The second admin creates a category of its own and posts the template with it, but the
        // template still names the first admin's pipeline, so 404 is expected.
        var otherCategory = (await other.Client.Send(Post, "/api/old-implementation-auto-reply/categories", category)).Body.GetProperty("data").GetProperty("id").GetGuid();
        Assert.Equal(404, (await other.Client.Send(Post, "/api/old-implementation-auto-reply/templates", template with { categoryId = otherCategory })).Status);
        Assert.Equal("Bye", (await admin.Client.Send(Get, $"/api/old-implementation-auto-reply/category/templates/{id}")).Body.GetProperty("data")[0].GetProperty("title").GetString());
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/old-implementation-auto-reply/templates/{tid}", template with { body = "Done" })).Status);
        Assert.Equal("Done", (await admin.Client.Send(Get, $"/api/old-implementation-auto-reply/templates/{tid}")).Body.GetProperty("data").GetProperty("body").GetString());
        // The toggle route is called with DELETE, but the row stays; after one call its IsActive
        // reads false.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/old-implementation-auto-reply/toggle-template/{tid}")).Status);
        Assert.False(f.Db(db => db.AutoReplyTemplates.Single(t => t.Id == tid).IsActive));
        // Toggling the category takes the template ids in the body. Both the category and the
        // listed template end up inactive, and the template was already off.
        Assert.Equal(200, (await admin.Client.Send(Post, $"/api/old-implementation-auto-reply/toggle-category/{id}", new { ids = new[] { tid.ToString() } })).Status);
        Assert.Equal((false, false), f.Db(db => (db.AutoReplyCategories.Single(c => c.Id == id).IsActive, db.AutoReplyTemplates.Single(t => t.Id == tid).IsActive)));
        // The template is deleted before its category, and the final query checks that neither row
        // remains.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/old-implementation-auto-reply/templates/{tid}")).Status);
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/old-implementation-auto-reply/categories/{id}")).Status);
        Assert.False(f.Db(db => db.AutoReplyCategories.Any(c => c.Id == id) || db.AutoReplyTemplates.Any(t => t.Id == tid)));
    }

    [Fact]
    public async Task Pipeline_auto_reply_templates_are_created_listed_updated_toggled_and_deleted_and_their_boards_read()
    {
        var admin = await f.AdminAsync();
        // Seed.Pipeline returns board ids in the order of the names, so boards[1] is In Progress
        // and boards[2] is Closed.
        var (pipeline, boards) = Seed.Pipeline(f, admin.UserId, "Open", "In Progress", "Closed");
        // actionDelay is given as hours:minutes:seconds. The board read below reports it as 2000,
        // that is 2 s in milliseconds, while the stored ActionDelay keeps the text.
        var dto = new { pipelineId = pipeline, title = "Working on it", body = "We are on {{ticket_id}}", actionDelay = "00:00:02", triggerPoint = 1, boardIds = new[] { boards[1] } };
        var (status, created) = await admin.Client.Send(Post, "/api/auto-reply/templates", dto);
        Assert.Equal(200, status);
        var id = created.GetProperty("data").GetProperty("id").GetGuid();
        // The new API creates the category itself and returns its id beside the template's.
        var category = created.GetProperty("data").GetProperty("categoryId").GetGuid();

        var cats = (await admin.Client.Send(Get, "/api/auto-reply/categories")).Body.GetProperty("data");
        Assert.Equal((category, "In Progress"), (cats[0].GetProperty("id").GetGuid(), cats[0].GetProperty("templates")[0].GetProperty("boards")[0].GetProperty("name").GetString()));
        var read = (await admin.Client.Send(Get, $"/api/auto-reply/template-boards/{pipeline}")).Body.GetProperty("data");
        // There is one entry per board of the pipeline, three here, whether or not a template
        // covers it; the uncovered Open board carries a null template.
        Assert.Equal(3, read.GetArrayLength());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, read[0].GetProperty("template").ValueKind);
        Assert.Equal((boards[1], "We are on {{ticket_id}}", 2000), (read[1].GetProperty("boardId").GetGuid(),
            read[1].GetProperty("template").GetProperty("body").GetString(), read[1].GetProperty("template").GetProperty("delay").GetInt32()));
        // another account neither puts a template on this pipeline nor reads its boards
        var other = await f.AdminAsync();
        // The request is aimed at the first admin's pipeline, so the second admin gets 404 even
        // with a different board.
        Assert.Equal(404, (await other.Client.Send(Post, "/api/auto-reply/templates", dto with { boardIds = new[] { boards[0] } })).Status);
        Assert.Equal(404, (await other.Client.Send(Get, $"/api/auto-reply/template-boards/{pipeline}")).Status);

        // The update swaps the condition from In Progress to Closed, so the query below must find
        // it under boards[2].
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/auto-reply/templates/{id}", dto with { body = "Closed: {{ticket_id}}", boardIds = new[] { boards[2] } })).Status);
        // what the deal code reads when a ticket moves to the Closed board
        var sent = f.Db(db => db.ArTemplates.Include(t => t.ArTemplateConditions)
            .Where(t => t.PipelineId == pipeline && (int)t.TriggerPoint == 1 && t.ArTemplateConditions!.Any(c => c.StatusValue == boards[2])).Single());
        Assert.Equal(("Closed: {{ticket_id}}", true, "00:00:02"), (sent.Body, sent.IsActive, sent.ActionDelay));

        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/auto-reply/toggle-template/{id}")).Status);
        Assert.False(f.Db(db => db.ArTemplates.Single(t => t.Id == id).IsActive));
        // Deleting a template also removes its condition rows, which the next assertion checks by
        // ARTemplateId.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/auto-reply/templates/{id}")).Status);
        Assert.False(f.Db(db => db.ArTemplates.Any(t => t.Id == id) || db.ArTemplateConditions.Any(c => c.ARTemplateId == id)));
        // Unlike the old API, toggling a category here sends no body.
        Assert.Equal(200, (await admin.Client.Send(Post, $"/api/auto-reply/toggle-category/{category}")).Status);
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/auto-reply/categories/{category}")).Status);
        Assert.False(f.Db(db => db.ArCategories.Any(c => c.Id == category)));
    }

    [Fact]
    public async Task Template_boards_show_only_the_moving_template_never_a_ticket_creation_one()
    {
        var admin = await f.AdminAsync();
        var (pipeline, boards) = Seed.Pipeline(f, admin.UserId, "Open", "Closed");
        // The trigger-0 template covers every board and the trigger-1 template only Closed; both
        // posts must succeed before the read.
        foreach (var (trigger, body, boardIds) in new[] { (0, "Thanks for writing", boards), (1, "Moved on", new[] { boards[1] }) })
            Assert.Equal(200, (await admin.Client.Send(Post, "/api/auto-reply/templates",
                new { pipelineId = pipeline, title = "T" + trigger, body, actionDelay = "00:00:01", triggerPoint = trigger, boardIds })).Status);

        var read = (await admin.Client.Send(Get, $"/api/auto-reply/template-boards/{pipeline}")).Body.GetProperty("data");
        // Open is covered only by the trigger-0 template, yet its entry stays null, so the read
        // shows only trigger-1 templates.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, read[0].GetProperty("template").ValueKind);
        Assert.Equal("Moved on", read[1].GetProperty("template").GetProperty("body").GetString());
    }
}
