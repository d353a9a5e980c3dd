using System.Net.Http.Json;
using System.Text.Json;

namespace obnora.Tests.Outlook;

// Signs mailboxes in at the Microsoft Graph stand-in (stubs/MicrosoftGraph) and connects them through the real routes.
public static class Outlook
{
    public const string StandIn = "http://127.0.0.1:4444";
    /// <summary>
    /// Redirects are not followed, so the sign-in reply's Location header, which holds the code,
    /// can be read.
    /// </summary>
    private static readonly HttpClient Plain = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// Every call gives a mailbox no test has used, so checks that expect a single message can
    /// hold.
    /// </summary>
    public static string NewAddress() => "m" + Guid.NewGuid().ToString("N")[..12] + "@outlook.test";

    // The authorization code that the identity platform's sign-in page hands to the redirect URI.
    public static async Task<string> CodeAsync(string address)
    {
        // login_hint picks the mailbox that is signed in. The code comes back in the query of the
        // redirect.
        var reply = await Plain.GetAsync($"{StandIn}/common/oauth2/v2.0/authorize?redirect_uri=http://127.0.0.1:3000/cb&state=s&login_hint={address}");
        return System.Web.HttpUtility.ParseQueryString(reply.Headers.Location!.Query)["code"]!;
    }

    // POST api/emails/generate-access-token with a fresh code: the account row that it stores.
    public static async Task<Guid> ConnectAsync(this ObnoraFactory f, Signed user, string address)
    {
        (await user.Client.Send(Http.Post, "/api/emails/generate-access-token", new { provider = "Outlook", authorizationCode = await CodeAsync(address) })).Data();
        // Matched on the user as well as the address, since other users in the same database may
        // connect accounts too.
        return f.Db(db => db.Emails.First(e => e.UserEmail == address && e.UserId == user.UserId).Id);
    }

    // Puts a mail into the mailbox's Inbox as if it had arrived; answers its Graph id.
    public static async Task<string> DeliverAsync(string to, string subject, string? conversationId = null, string from = "customer@example.test") =>
        (await ArriveAsync(to, subject, conversationId, from)).GetProperty("id").GetString()!;

    public static async Task<JsonElement> ArriveAsync(string to, string subject, string? conversationId = null, string from = "customer@example.test")
    {
        var reply = await Plain.PostAsJsonAsync($"{StandIn}/standin/deliver", new { to, from, subject, body = $"<p>{subject} body</p>", conversationId });
        // Fails here, at the delivery, rather than later on a missing id.
        Assert.True(reply.IsSuccessStatusCode);
        return JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement;
    }

    public static JsonElement Data(this (int Status, JsonElement Body) reply)
    {
        // The message carries the status and body, so a failed assertion shows the server's
        // answer.
        Assert.True(reply.Status == 200, $"{reply.Status}: {reply.Body}");
        return reply.Body.GetProperty("data");
    }
}

public static class Seed
{
    // A pipeline with a board and a deal on it, an organization and a contact of the user's account (rows that groups C and D make).
    public static (obnora.Models.Pipeline Pipeline, obnora.Models.Deal Deal, obnora.Models.Organization Organization, obnora.Models.Contact Contact) CrmRows(this ObnoraFactory f, Guid userId)
    {
        // The four-character suffix keeps pipeline names apart when a class seeds several times.
        var pipeline = new obnora.Models.Pipeline { Name = "Sales " + Guid.NewGuid().ToString("N")[..4], UserId = userId };
        // pipeline.Id and board.Id are read before anything is saved, so these ids must already be
        // set when the objects are created.
        var board = new obnora.Models.Board { Name = "New", Color = "#00f", PipelineId = pipeline.Id };
        var deal = new obnora.Models.Deal { Name = "Deal", UserId = userId, BoardId = board.Id };
        var organization = new obnora.Models.Organization { Name = "Acme", Email = "info@acme.test", UserId = userId };
        var contact = new obnora.Models.Contact { FirstName = "Ada", Email = "ada@acme.test", UserId = userId };
        // All five rows are saved in one SaveChanges.
        f.Db(db => { db.AddRange(pipeline, board, deal, organization, contact); return db.SaveChanges(); });
        return (pipeline, deal, organization, contact);
    }
}
