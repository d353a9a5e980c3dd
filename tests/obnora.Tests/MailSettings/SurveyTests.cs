using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Survey;
using obnora.Utils.Helper;
using static obnora.Tests.Http;

namespace obnora.Tests.MailSettings;

// SurveyController (api/survey): survey templates, contact surveys answered through a ticket's survey link, KPIs.
public class SurveyTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// One static Rating question and one Radio question make two SurveyQuestions rows. Answer
    /// repeats these question texts and the surveyType.
    /// </summary>
    public static object Template(Guid pipeline, string title = "After care") => new
    {
        title, surveyType = "salesSurvey", pipelineId = pipeline,
        staticQuestions = new[] { new { questionType = "Rating", question = "Rate us", answerOptions = new[] { "1", "2", "3", "4", "5" } } },
        questions = new[] { new { questionType = "Radio", question = "Solved?", answerOptions = new[] { "Yes", "No" } } }
    };

    // the token that the deal code puts in the survey link it mails when a ticket closes
    public static string Token(Guid dealId) => EncryptionHelper.Encrypt(JsonSerializer.Serialize(new CustomerSurveyTokenVM { TicketId = dealId.ToString() }));

    /// <summary>
    /// The rating is sent as a string; KPIs average it, so one answer of 5 gives 5.0.
    /// </summary>
    public static object Answer(Guid dealId, int rating) => new
    {
        token = Token(dealId), clientName = "Grace", clientEmail = "grace@example.com",
        surveys = new[] { new {
            surveyType = "salesSurvey",
            quesAns = new[] { new { question = "Solved?", questionType = "Radio", answer = "Yes" } },
            staticQuesAns = new[] { new { question = "Rate us", questionType = "Rating", answer = rating.ToString() } } } }
    };

    [Fact]
    public async Task Survey_templates_are_added_listed_read_updated_and_deleted()
    {
        var admin = await f.AdminAsync();
        var (pipeline, _) = Seed.Pipeline(f, admin.UserId, "Open");
        // Both the HTTP status and the body's own statusCode must be 200.
        var (status, body) = await admin.Client.Send(Post, "/api/survey/add-survey-template", Template(pipeline));
        Assert.Equal((200, 200), (status, body.GetProperty("statusCode").GetInt32()));
        var id = body.GetProperty("id").GetGuid();
        var page = (await admin.Client.Send(Get, "/api/survey/all?surveyType=salesSurvey&PageNumber=1&PageSize=5")).Body.GetProperty("data");
        Assert.Equal((1, id), (page.GetProperty("totalCount").GetInt32(), page.GetProperty("data")[0].GetProperty("id").GetGuid()));
        var read = (await admin.Client.Send(Get, $"/api/survey/get-survey-template-byId/{id}")).Body.GetProperty("data");
        Assert.Equal(("Rate us", "Solved?"), (read.GetProperty("staticQuestions")[0].GetProperty("question").GetString(), read.GetProperty("questions")[0].GetProperty("question").GetString()));
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/survey/update-survey-template/{id}", Template(pipeline, "Follow up"))).Status);
        // The PUT sends the same two questions, and the count stays 2, not 4, so updating replaces
        // the questions rather than adding to them.
        Assert.Equal(("Follow up", 2), f.Db(db => (db.Surveys.Single(s => s.Id == id).Title, db.SurveyQuestions.Count(q => q.SurveyId == id))));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/survey/delete-survey-template/{id}")).Status);
        // Deleting the template also removes its question rows.
        Assert.False(f.Db(db => db.Surveys.Any(s => s.Id == id) || db.SurveyQuestions.Any(q => q.SurveyId == id)));
    }

    [Fact]
    public async Task A_contact_survey_is_added_for_a_ticket_and_read_back()
    {
        var admin = await f.AdminAsync();
        var (pipeline, boards) = Seed.Pipeline(f, admin.UserId, "Closed");
        await admin.Client.Send(Post, "/api/survey/add-survey-template", Template(pipeline));
        var deal = Seed.Deal(f, admin.UserId, boards[0], "TCK-1");
        // No login: the contact survey is answered by whoever holds the token.
        var anonymous = f.CreateClient();
        var (status, _) = await anonymous.Send(Post, "/api/survey/add/Contact-survey", Answer(deal, 5));
        Assert.Equal(200, status);
        // EscapeDataString keeps any '+', '&' or '=' in the token from being read as query syntax.
        var form = (await anonymous.Send(Get, $"/api/survey/all?surveyType=salesSurvey&token={Uri.EscapeDataString(Token(deal))}")).Body.GetProperty("data");
        Assert.Equal("After care", form.GetProperty("data")[0].GetProperty("title").GetString());

        // The query takes the deal id, while the answer's ticketId is the deal's TicketId,
        // "TCK-1".
        var byTicket = (await admin.Client.Send(Get, $"/api/survey/get-survey-by-ticketId?ticketId={deal}")).Body.GetProperty("data")[0];
        Assert.Equal(("TCK-1", "5", "Yes"), (byTicket.GetProperty("ticketId").GetString(), byTicket.GetProperty("ratting").GetString(),
            byTicket.GetProperty("questions")[0].GetProperty("answer").GetString()));
        var id = byTicket.GetProperty("id").GetGuid();
        Assert.Equal("Grace", (await admin.Client.Send(Get, $"/api/survey/Contact-survey/{id}")).Body.GetProperty("data").GetProperty("customerName").GetString());
        var list = (await admin.Client.Send(Get, "/api/survey/Contact-surveys?PageNumber=1&PageSize=5")).Body.GetProperty("data");
        Assert.Equal((1, id), (list.GetProperty("totalCount").GetInt32(), list.GetProperty("data")[0].GetProperty("id").GetGuid()));
        var kpis = (await admin.Client.Send(Get, "/api/survey/Contact-survey/kpis")).Body.GetProperty("data");
        // One answer rated 5 gives a total of 1 and an average of 5.0.
        Assert.Equal((1, 5.0), (kpis.GetProperty("totalSurveys").GetInt32(), kpis.GetProperty("averageRating").GetDouble()));
    }

    [Fact]
    public async Task A_survey_made_in_the_afternoon_shows_its_hour_of_the_day()
    {
        var admin = await f.AdminAsync();
        var (pipeline, _) = Seed.Pipeline(f, admin.UserId, "Open");
        var id = (await admin.Client.Send(Post, "/api/survey/add-survey-template", Template(pipeline))).Body.GetProperty("id").GetGuid();
        // ExecuteUpdate writes CreatedAt in the database directly, setting a known time: 15:04:05
        // UTC on 2 January 2025.
        f.Db(db => db.Surveys.Where(s => s.Id == id).ExecuteUpdate(s => s.SetProperty(x => x.CreatedAt, new DateTime(2025, 1, 2, 15, 4, 5, DateTimeKind.Utc))));
        var read = (await admin.Client.Send(Get, $"/api/survey/get-survey-template-byId/{id}")).Body.GetProperty("data");
        // Day comes before month (02/01 is 2 January) and the hour is on the 24-hour clock: 15,
        // not 03.
        Assert.Equal("02/01/2025 15:04:05", read.GetProperty("formattedCreatedAt").GetString());
    }
}
