using static obnora.Tests.Http;

namespace obnora.Tests.MailSettings;

// The rules the template, auto-reply and survey jobs rest on: template order, toggles, KPIs, duplicate and required checks.
public class MailSettingsRuleTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Templates_are_listed_in_the_users_own_order_before_the_default_one()
    {
        var admin = await f.AdminAsync();
        await admin.Client.Send(Post, "/api/email-category/add", new { name = "Order" });
        var category = f.Db(db => db.EmailTemplateCategories.Single(c => c.UserId == admin.UserId).Id);
        foreach (var name in new[] { "First", "Second", "Third" })
            await admin.Client.Send(Post, "/api/email-template/add", new { name, accessType = 0, templateCategoryId = category });
        var third = f.Db(db => db.EmailTemplates.Single(t => t.UserId == admin.UserId && t.Name == "Third").Id);
        // Moving Third to index 0 puts it first; the templates with no index of their own follow
        // in the order they were made.
        await admin.Client.Send(Put, $"/api/email-template/update-email-template-index?templateId={third}&index=0");

        var templates = (await admin.Client.Send(Get, "/api/email-template/get-templates")).Body.GetProperty("data").GetProperty("date");
        Assert.Equal(["Third", "First", "Second"], templates.EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        // The category listing uses the same per-user order as the template list.
        var inCategory = (await admin.Client.Send(Get, "/api/email-category/get-categories")).Body.GetProperty("data").GetProperty("pagedData")[0].GetProperty("templates");
        Assert.Equal(["Third", "First", "Second"], inCategory.EnumerateArray().Select(t => t.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task A_pipelines_auto_reply_switch_turns_its_templates_off_and_on()
    {
        var admin = await f.AdminAsync();
        var (pipeline, boards) = Seed.Pipeline(f, admin.UserId, "In Progress", "Closed");
        var dto = new { pipelineId = pipeline, title = "A", body = "a", actionDelay = "00:00:00", triggerPoint = 1, boardIds = new[] { boards[0] } };
        var category = (await admin.Client.Send(Post, "/api/auto-reply/templates", dto)).Body.GetProperty("data").GetProperty("categoryId").GetGuid();
        // The toggle answers the new state; a new pipeline's switch starts on, so the first toggle
        // turns it off.
        Assert.False((await admin.Client.Send(Post, $"/api/auto-reply/toggle-category/{category}")).Body.GetProperty("data").GetProperty("isActive").GetBoolean());
        // a template added while the switch is off starts off
        await admin.Client.Send(Post, "/api/auto-reply/templates", dto with { title = "B", boardIds = new[] { boards[1] } });
        // Both templates are off: the first was turned off by the switch, and the second was
        // created off.
        Assert.Equal([false, false], f.Db(db => db.ArTemplates.Where(t => t.PipelineId == pipeline).Select(t => t.IsActive).ToList()));
        await admin.Client.Send(Post, $"/api/auto-reply/toggle-category/{category}");
        // Turning the switch back on turns on every template of the pipeline, including the one
        // created while it was off.
        Assert.Equal([true, true], f.Db(db => db.ArTemplates.Where(t => t.PipelineId == pipeline).Select(t => t.IsActive).ToList()));
    }

    [Fact]
    public async Task Survey_kpis_and_filters_follow_the_ratings_given()
    {
        var admin = await f.AdminAsync();
        var (pipeline, boards) = Seed.Pipeline(f, admin.UserId, "Closed");
        await admin.Client.Send(Post, "/api/survey/add-survey-template", SurveyTests.Template(pipeline));
        var anonymous = f.CreateClient();
        foreach (var rating in new[] { 5, 4, 2 })
            Assert.Equal(200, (await anonymous.Send(Post, "/api/survey/add/Contact-survey", SurveyTests.Answer(Seed.Deal(f, admin.UserId, boards[0], "T" + rating), rating))).Status);
        var other = await f.AdminAsync();
        // A different admin sees none of these answers, so the KPIs only count the caller's
        // surveys.
        Assert.Equal(0, (await other.Client.Send(Get, "/api/survey/Contact-survey/kpis")).Body.GetProperty("data").GetProperty("totalSurveys").GetInt32());

        var kpis = (await admin.Client.Send(Get, "/api/survey/Contact-survey/kpis")).Body.GetProperty("data");
        // The average is (5+4+2)/3 = 3.666…, shown as 3.67. Two of the three ratings count as
        // satisfied: 2/3 gives 66.67.
        Assert.Equal((3, 3.67, 66.67), (kpis.GetProperty("totalSurveys").GetInt32(), kpis.GetProperty("averageRating").GetDouble(), kpis.GetProperty("satisfactionRate").GetDouble()));
        // ratingCounts is keyed by the rating as a string.
        Assert.Equal(1, kpis.GetProperty("ratingCounts").GetProperty("2").GetInt32());
        var rated = (await admin.Client.Send(Get, "/api/survey/Contact-surveys?rating=4")).Body.GetProperty("data");
        Assert.Equal((1, "T4"), (rated.GetProperty("totalCount").GetInt32(), rated.GetProperty("data")[0].GetProperty("ticketId").GetString()));
        Assert.Equal(0, (await admin.Client.Send(Get, "/api/survey/Contact-surveys?Search=nobody&SearchBy=ClientName")).Body.GetProperty("data").GetProperty("totalCount").GetInt32());
        var tomorrow = DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd");
        // A start date later than every answer made here filters all of them out.
        Assert.Equal(0, (await admin.Client.Send(Get, $"/api/survey/Contact-surveys?startDate={tomorrow}")).Body.GetProperty("data").GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Duplicates_and_missing_fields_answer_the_codes_that_the_code_sets()
    {
        var admin = await f.AdminAsync();
        await admin.Client.Send(Post, "/api/email-category/add", new { name = "Dup" });
        // The duplicate check on category names ignores case.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/email-category/add", new { name = "DUP" })).Status);
        // A missing name answers 400.
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/email-category/add", new { })).Status);
        var category = f.Db(db => db.EmailTemplateCategories.Single(c => c.UserId == admin.UserId).Id);
        var template = new { name = "T", accessType = 0, templateCategoryId = category, teamIds = Array.Empty<Guid>() };
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/email-template/add", template)).Status);
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/email-template/add", template)).Status);
        // A different name still answers 409 when accessType is 1 with an empty team list.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/email-template/add", template with { name = "S", accessType = 1 })).Status);
        // A category that still holds a template cannot be deleted.
        Assert.Equal(409, (await admin.Client.Send(Delete, $"/api/email-category/delete/{category}")).Status);

        var mail = Seed.MailAccount(f, admin.UserId, "dup@obnora.test");
        var stranger = await f.AdminAsync();
        // An admin who does not own the mail account gets 404 when adding a signature to it.
        Assert.Equal(404, (await stranger.Client.Send(Post, "/api/email-signature/add", new { emailId = mail, name = "x", signature = "x" })).Status);
        // A missing signature text answers 400.
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/email-signature/add", new { emailId = mail, name = "x" })).Status);

        var (pipeline, boards) = Seed.Pipeline(f, admin.UserId, "Open");
        var (otherPipeline, otherBoards) = Seed.Pipeline(f, admin.UserId, "Open");
        var ar = new { pipelineId = pipeline, title = "A", body = "a", actionDelay = "00:00:00", triggerPoint = 1, boardIds = new[] { boards[0] } };
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/auto-reply/templates", ar)).Status);
        // A second trigger-1 template on the same board answers 409 even under another title.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/auto-reply/templates", ar with { title = "B" })).Status);
        // Boards from another pipeline answer 400.
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/auto-reply/templates", ar with { boardIds = otherBoards })).Status);
        // A delay that cannot be read as a time span answers 400.
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/auto-reply/templates", ar with { actionDelay = "soon" })).Status);
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/old-implementation-auto-reply/categories", new { title = "", triggerPoint = 1, actionDelay = "00:00" })).Status);

        // The survey template route reports its result in the body's statusCode, so that is what
        // is checked here, not the HTTP status.
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/survey/add-survey-template", SurveyTests.Template(pipeline))).Body.GetProperty("statusCode").GetInt32());
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/survey/add-survey-template", SurveyTests.Template(pipeline, "Again"))).Body.GetProperty("statusCode").GetInt32());
        // A request with no template fields answers HTTP 400.
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/survey/add-survey-template", new { surveyType = "salesSurvey", pipelineId = otherPipeline })).Status);
        // An anonymous answer with only a client name answers 400.
        Assert.Equal(400, (await f.CreateClient().Send(Post, "/api/survey/add/Contact-survey", new { clientName = "x" })).Status);
    }
}
