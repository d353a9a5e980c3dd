using System.Net.Http.Headers;
using System.Text.Json;
using Hangfire;
using obnora.Tests.Outlook;
using static obnora.Tests.Http;

namespace obnora.Tests.Deals;

// The deal code's Microsoft Graph branches: a pipeline whose Outlook account (connected through the stand-in) is linked,
// the auto-replies of moves and closes, keep-in-closed, and the Hangfire jobs that they schedule.
[Collection("Statics")]
public class DealMailTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    private record Desk(Signed Admin, Guid Pipeline, Guid[] Boards, string Address, string Customer);

    private async Task<Desk> NewDesk()
    {
        var admin = await f.AdminAsync();
        // A random suffix keeps pipeline names apart across tests that share the fixture.
        var pipeline = await PipelineTests.NewPipeline(f, admin, "Mail " + Guid.NewGuid().ToString("N")[..5], "Open", "In Progress", "Closed");
        var (address, customer) = (Outlook.Outlook.NewAddress(), Outlook.Outlook.NewAddress());
        await f.ConnectAsync(admin, address);
        await f.ConnectAsync(admin, customer);
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/emails/configure-email", new { provider = "Outlook", pipelineId = pipeline.ToString(), emailAddress = address })).Status);
        return new Desk(admin, pipeline, PipelineTests.Boards(f, pipeline), address, customer);
    }

    // A ticket on the given board linked to a mail that the customer sent to the pipeline's account.
    private async Task<(Guid Deal, string ConversationId)> Ticket(Desk d, string name, int board)
    {
        var mail = await Outlook.Outlook.ArriveAsync(d.Address, name, from: d.Customer);
        var deal = await DealTests.NewDeal(f, new DealTests.Desk(d.Admin, d.Pipeline, d.Boards[board], default, default), name);
        var conversation = mail.GetProperty("conversationId").GetString()!;
        // The ticket gets the mail's id and conversation. HasNewMessage starts true so the close
        // and keep-in-closed tests can see it cleared.
        f.Db(db => { var x = db.Deals.Single(x => x.Id == deal); x.LinkedMessageId = mail.GetProperty("id").GetString(); x.LinkedConversationId = conversation; x.HasNewMessage = true; return db.SaveChanges(); });
        return (deal, conversation);
    }

    /// <summary>
    /// A zero delay lets the reply go out at once. Trigger point 1 is used for moves; the close
    /// tests pass 2.
    /// </summary>
    private async Task Template(Desk d, int board, string body, int triggerPoint = 1) =>
        Assert.Equal(200, (await d.Admin.Client.Send(Post, "/api/auto-reply/templates", new { pipelineId = d.Pipeline, title = "T" + board, body, actionDelay = "00:00:00", triggerPoint, boardIds = new[] { d.Boards[board] } })).Status);

    // A mailbox's messages read through Graph on the stand-in with the account's stored token.
    private async Task<JsonElement[]> Graph(Desk d, string address, string path)
    {
        using var graph = new HttpClient();
        graph.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", f.Db(db => db.Emails.First(e => e.UserEmail == address && e.UserId == d.Admin.UserId).AccessToken));
        return JsonDocument.Parse(await graph.GetStringAsync($"{Outlook.Outlook.StandIn}/v1.0/me/{path}")).RootElement.GetProperty("value").EnumerateArray().ToArray();
    }

    // The reply to the ticket's mail, as it stands in the account's Sent Items and arrived in the customer's Inbox (waits for jobs).
    private async Task<string> Reply(Desk d, string name, int count = 1)
    {
        JsonElement[] arrived = [];
        // Up to 120 tries 250 ms apart (30 s). The delay sits in the loop's step, so the first
        // check happens at once.
        for (var i = 0; i < 120 && arrived.Length < count; i++, await Task.Delay(250))
            arrived = (await Graph(d, d.Customer, "mailFolders/inbox/messages?$top=50")).Where(m => m.GetProperty("subject").GetString() == "RE: " + name).ToArray();
        // Both the customer's Inbox and the account's Sent Items must hold exactly `count`
        // replies, so a duplicate reply fails.
        Assert.Equal(count, arrived.Length);
        Assert.Equal(count, (await Graph(d, d.Address, "mailFolders/sentitems/messages?$top=50")).Count(m => m.GetProperty("subject").GetString() == "RE: " + name));
        return string.Join("\n", arrived.Select(m => m.GetProperty("body").GetProperty("content").GetString()));
    }

    // runs the job that the deal code scheduled for the ticket now (none left scheduled: it is already queued)
    private static void RunScheduled(string method, Guid deal, bool required = true)
    {
        // Arguments are matched as strings. `SingleOrDefault` fails on two matching jobs, and only
        // the first 100 scheduled jobs are searched.
        var job = JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, 100).SingleOrDefault(j => j.Value.Job.Method.Name == method && j.Value.Job.Args.Contains(deal.ToString()));
        // Requeue moves the job to the queue so it runs now. With `required` false, finding no job
        // also passes.
        Assert.True(job.Key == null ? !required : BackgroundJob.Requeue(job.Key));
    }

    [Fact]
    public async Task Moving_a_ticket_to_a_board_with_an_active_template_replies_to_the_customer()
    {
        var d = await NewDesk();
        await Template(d, 1, "<p>Ticket {{ticket_name}} is now {{ticket_status}}</p>");
        var (deal, _) = await Ticket(d, "Printer jam", 0);
        Assert.Equal(200, (await d.Admin.Client.Send(Put, "/api/deals/move-to-board", new { dealId = deal, boardId = d.Boards[1], pipelineId = d.Pipeline, autoReply = true })).Status);
        Assert.Contains("Ticket Printer jam is now In Progress", await Reply(d, "Printer jam"));
        Assert.Equal(d.Boards[1], f.Db(db => db.Deals.Single(x => x.Id == deal).BoardId));
    }

    // the body and delay that api/auto-reply/template-boards hands to the front end, sent by the Hangfire job SendAutoReplyEmailMessage
    [Fact]
    public async Task A_move_with_the_boards_template_body_sends_it_through_the_Hangfire_job()
    {
        var d = await NewDesk();
        await Template(d, 1, "<p>We are on it</p>");
        var board = (await d.Admin.Client.Send(Get, $"/api/auto-reply/template-boards/{d.Pipeline}")).Body.GetProperty("data")[1].GetProperty("template");
        var (deal, _) = await Ticket(d, "VPN down", 0);
        Assert.Equal(200, (await d.Admin.Client.Send(Put, "/api/deals/move-to-board", new
        { dealId = deal, boardId = d.Boards[1], pipelineId = d.Pipeline, autoReplyTemplate = true, templateBody = board.GetProperty("body").GetString(), delay = board.GetProperty("delay").GetInt32() })).Status);
        // The template's delay is zero, so the job may be queued instead of scheduled.
        RunScheduled("SendAutoReplyEmailMessage", deal, required: false);
        Assert.Contains("We are on it", await Reply(d, "VPN down"));
    }

    [Fact]
    public async Task Updating_a_ticket_onto_a_board_with_an_active_template_replies_to_the_customer()
    {
        var d = await NewDesk();
        await Template(d, 0, "<p>Reopened {{ticket_id}}</p>");
        var (deal, _) = await Ticket(d, "Spam filter", 1);
        var (status, body) = await d.Admin.Client.Send(Put, $"/api/deals/{deal}", new { name = "Spam filter", boardId = d.Boards[0], description = "d", amount = 1, teamIds = new Guid[0], userIds = new Guid[0], contactIds = new Guid[0], tags = new object[0] });
        Assert.True(status == 200, body.ToString());
        Assert.Contains("Reopened " + f.Db(db => db.Deals.Single(x => x.Id == deal).TicketId), await Reply(d, "Spam filter"));
        Assert.Equal(d.Boards[0], f.Db(db => db.Deals.Single(x => x.Id == deal).BoardId));
    }

    // board positions: a move onto a board with a template replies; onto Closed it mails the survey link and schedules MarkThemClosed
    [Fact]
    public async Task Repositioning_replies_and_a_close_sends_the_survey_and_the_scheduled_job_closes_the_ticket()
    {
        var d = await NewDesk();
        await Template(d, 1, "<p>Working on {{ticket_name}}</p>");
        await Template(d, 2, "<p>Rate us: {{survey_link}}</p>");
        var (deal, _) = await Ticket(d, "Laptop", 0);
        // Moving a ticket is a board list that holds the one deal; the endpoint answers 204.
        Task<(int, JsonElement)> Position(int board) => d.Admin.Client.Send(Put, $"/api/deals/{d.Pipeline}/position", new { pipelinesId = d.Pipeline, boards = new[] { new { boardId = d.Boards[board], deals = new[] { new { dealId = deal } } } } });
        Assert.Equal(204, (await Position(1)).Item1);
        Assert.Contains("Working on Laptop", await Reply(d, "Laptop"));

        Assert.Equal(204, (await Position(2)).Item1);
        // The move reply of the same subject is still there, so two are expected now.
        Assert.Contains("/sales/surveys/user-survey?surveyId=", await Reply(d, "Laptop", 2));
        // Moving the ticket onto Closed leaves it open until MarkThemClosed runs.
        Assert.Null(f.Db(db => db.Deals.Single(x => x.Id == deal).TicketClosedAt));
        RunScheduled("MarkThemClosed", deal);
        // Waits up to 200 × 250 ms (50 s) for the job to clear HasNewMessage.
        for (var i = 0; i < 200 && f.Db(db => db.Deals.Single(x => x.Id == deal).HasNewMessage); i++) await Task.Delay(250);
        Assert.True(f.Db(db => db.Deals.Single(x => x.Id == deal)) is { HasNewMessage: false, TicketClosedAt: not null });
    }

    [Fact]
    public async Task Closing_a_ticket_sends_the_closed_auto_reply()
    {
        var d = await NewDesk();
        await Template(d, 2, "<p>Closed: {{ticket_status}}</p>", triggerPoint: 2);
        var (deal, _) = await Ticket(d, "Toner", 0);
        Assert.Equal(200, (await d.Admin.Client.Send(Put, "/api/deals/close-deal", new { dealId = deal, pipelineId = d.Pipeline, remarks = "done", sendAutoReply = true })).Status);
        Assert.Contains("Closed: Closed", await Reply(d, "Toner"));
        Assert.Contains("Closed Auto Reply Sent", f.Db(db => string.Join(" ", db.DealLogs.Where(l => l.DealId == deal).Select(l => l.Text))));
    }

    // the linked mail is gone: the ticket is closed all the same, without the reply
    [Fact]
    public async Task Closing_a_ticket_whose_linked_mail_is_gone_closes_it()
    {
        var d = await NewDesk();
        await Template(d, 2, "<p>Closed</p>", triggerPoint: 2);
        var deal = await DealTests.NewDeal(f, new DealTests.Desk(d.Admin, d.Pipeline, d.Boards[0], default, default), "Gone");
        // No message has this id in the mailbox.
        f.Db(db => { db.Deals.Single(x => x.Id == deal).LinkedMessageId = "gone"; return db.SaveChanges(); });
        var (status, body) = await d.Admin.Client.Send(Put, "/api/deals/close-deal", new { dealId = deal, pipelineId = d.Pipeline, remarks = "done", sendAutoReply = true });
        Assert.True(status == 200, body.ToString());
        // Board 2 is Closed.
        Assert.Equal(d.Boards[2], f.Db(db => db.Deals.Single(x => x.Id == deal).BoardId));
        Assert.Contains("Closed Auto Reply not Sent", f.Db(db => string.Join(" ", db.DealLogs.Where(l => l.DealId == deal).Select(l => l.Text))));
    }

    [Fact]
    public async Task Keep_in_closed_marks_the_conversation_in_the_linked_account()
    {
        var d = await NewDesk();
        var (deal, conversation) = await Ticket(d, "Refund", 2);
        // A second mail in the same conversation, so two messages must be marked.
        await Outlook.Outlook.ArriveAsync(d.Address, "RE: Refund", conversation, d.Customer);
        var (status, body) = await d.Admin.Client.Send(Put, "/api/deals/keep-in-closed", new { pipelineId = d.Pipeline, ticketId = deal, reason = "wait" });
        Assert.True(status == 200, body.ToString());
        Assert.False(f.Db(db => db.Deals.Single(x => x.Id == deal).HasNewMessage));
        var linked = $"String {{24982ed4-9f0f-473d-8ee3-c046c78b9e94}} Name DevelopmentLinkedTicket-{d.Pipeline}";
        var messages = await Graph(d, d.Address, $"messages?$filter=conversationId eq '{conversation}'&$expand=singleValueExtendedProperties($filter=id eq '{linked}')");
        // Counts the messages of the conversation that carry the pipeline's property.
        Assert.Equal(2, messages.Count(m => m.TryGetProperty("singleValueExtendedProperties", out _)));
    }
}
