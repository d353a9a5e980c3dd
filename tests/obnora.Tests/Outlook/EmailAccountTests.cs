/*
 * Connects an Outlook account through the f.ConnectAsync helper, then drives the /api/emails
 * endpoints and checks the stored Emails and Pipelines rows after each change. The first test
 * takes the account through linking to a pipeline, configuration, disconnection and reconnection.
 * The second checks provider detection from a domain's MX record.
 */
using obnora.Models;
using static obnora.Tests.Http;

namespace obnora.Tests.Outlook;

// EmailController: connecting an Outlook account and its configuration.
public class EmailAccountTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Account_is_connected_configured_updated_disconnected_and_reconnected()
    {
        var admin = await f.AdminAsync();
        var address = Outlook.NewAddress();
        var accountId = await f.ConnectAsync(admin, address);
        var stored = f.Db(db => db.Emails.First(e => e.Id == accountId));
        // Token lengths over 20 only show that non-empty tokens were stored.
        Assert.True(stored.IsConnected && stored.AccessToken!.Length > 20 && stored.RefreshToken!.Length > 20);
        Assert.Equal("outlook", stored.EmailServiceProvider);

        var pipeline = new Pipeline { Name = "Support", UserId = admin.UserId };
        f.Db(db => { db.Pipelines.Add(pipeline); return db.SaveChanges(); });
        // The pipeline is linked to the account by its address, which the next line confirms
        // through LinkedAccountId.
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/emails/configure-email", new { provider = "Outlook", pipelineId = pipeline.Id.ToString(), emailAddress = address })).Status);
        Assert.Equal(accountId, f.Db(db => db.Pipelines.First(p => p.Id == pipeline.Id).LinkedAccountId));
        Assert.Equal(address, (await admin.Client.Send(Get, "/api/emails/fetch-configured-emails")).Data()[0].GetProperty("userEmail").GetString());
        // The second route segment is a random Guid, yet the linked account is still returned, so
        // the answer here depends on the pipeline.
        Assert.Equal(accountId.ToString(), (await admin.Client.Send(Get, $"/api/emails/is-linked-with-message/{pipeline.Id}/{Guid.NewGuid()}")).Data().GetProperty("id").GetString());
        Assert.Equal(address, (await admin.Client.Send(Get, $"/api/emails/load-pipeline-account-details/{pipeline.Id}")).Data().GetProperty("linkedEmailAddress").GetString());
        Assert.Equal(404, (await admin.Client.Send(Get, $"/api/emails/load-pipeline-account-details/{Guid.NewGuid()}")).Status);
        Assert.Equal(404, (await (await f.AdminAsync()).Client.Send(Get, $"/api/emails/load-pipeline-account-details/{pipeline.Id}")).Status); // another account's pipeline

        // accessType 1 is expected to be stored as EmailAccessType.Shared.
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/emails/update-email-configuration", new { provider = "Outlook", accountId, isReadReceipt = true, accessType = 1 })).Status);
        Assert.True(f.Db(db => db.Emails.First(e => e.Id == accountId)) is { IsReadReceipt: true, AccessType: obnora.Utils.Enums.EmailAccessType.Shared });

        Assert.Equal(200, (await admin.Client.Send(Post, "/api/emails/disconnect-email", new { provider = "Outlook", emailAddress = address })).Status);
        Assert.False(f.Db(db => db.Emails.First(e => e.Id == accountId).IsConnected));
        // Once disconnected, the account is refused with 401. That lasts until reconnect-email is
        // called with an access token, here the one read before disconnecting.
        Assert.Equal(401, (await admin.Client.Send(Post, "/api/emails/list-folders", new { provider = "Outlook", accountId })).Status);
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/emails/reconnect-email", new { provider = "Outlook", emailAddress = address, accessToken = stored.AccessToken })).Status);
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/emails/list-folders", new { provider = "Outlook", accountId })).Status);
    }

    [Fact]
    public async Task Mail_server_is_resolved_by_the_domains_mx_record()
    {
        var admin = await f.AdminAsync();
        // The provider is worked out from the MX record of the address's domain, so the .test
        // domains used here must resolve in the test setup.
        var (status, body) = await admin.Client.Send(Post, "/api/emails/resolve-email-server", new { email = "someone@outlook.test" });
        Assert.Equal((200, "outlook"), (status, body.GetProperty("data").GetProperty("provider").GetString()));
        Assert.Equal("google", (await admin.Client.Send(Post, "/api/emails/resolve-email-server", new { email = "a@gmail.test" })).Body.GetProperty("data").GetProperty("provider").GetString());
    }
}
