using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using obnora.Configurations.PasswordConfigurations;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.TokenClaims;
using static obnora.Tests.Http;

namespace obnora.Tests.Settings;

// UserController, GeneralController, TicketNotificationController, AuditLogController, DropdownController.
public class UsersAndSettingsTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// A fresh admin, a new role and a random email, so repeated invites never collide on the
    /// email, which must be unique.
    /// </summary>
    private async Task<(Signed Admin, Guid RoleId, Guid UserId)> InvitedUserAsync()
    {
        var admin = await f.AdminAsync();
        var roleId = await f.RoleAsync(admin.Client, "Agent " + Guid.NewGuid().ToString("N")[..4]);
        var email = Guid.NewGuid().ToString("N")[..8] + "@obnora.test";
        var (status, body) = await admin.Client.Send(Post, "/api/users/add-user", new { name = "Ann Invitee", email, roleId });
        Assert.Equal(200, status);
        return (admin, roleId, body.GetProperty("data").GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Add_user_invites_a_sub_user_of_the_account_and_writes_the_audit_log()
    {
        var (admin, roleId, id) = await InvitedUserAsync();
        var user = f.Db(db => db.Users.First(u => u.Id == id));
        // The invitee hangs under the admin through ParentId and stays Invited until it accepts.
        Assert.Equal((UserStatus.Invited, admin.UserId, roleId), (user.Status, user.ParentId, user.RoleId));
        Assert.True(f.Db(db => db.UserSettings.Any(s => s.UserId == id)));
        Assert.True(f.Db(db => db.AuditLogs.Any(l => l.EntityId == id && l.ActionType == "Create")));
    }

    [Fact]
    public async Task Users_list_filters_by_status_and_pages()
    {
        var (admin, _, id) = await InvitedUserAsync();
        var (status, body) = await admin.Client.Send(Get, "/api/users?status=Invited&PageNumber=1&PageSize=5");
        Assert.Equal(200, status);
        Assert.Equal(id, body.GetProperty("data").GetProperty("data")[0].GetProperty("id").GetGuid());
        // A status with no users answers 404, not an empty list.
        Assert.Equal(404, (await admin.Client.Send(Get, "/api/users?status=InActive")).Status);
        // Called without parameters, this route answers 400.
        Assert.Equal(400, (await admin.Client.Send(Get, "/api/users/get-user-without-pagination")).Status);
    }

    [Fact]
    public async Task Edit_user_changes_details_and_teams()
    {
        var (admin, roleId, id) = await InvitedUserAsync();
        // A team may be created with no members.
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/teams", new { name = "Support", userIds = Array.Empty<Guid>() })).Status);
        var teamId = f.Db(db => db.Teams.First(t => t.UserId == admin.UserId).Id);
        var (status, _) = await admin.Client.Send(Put, $"/api/users/{id}", new { name = "Ann Edited", roleId, teamIds = new[] { teamId } });
        Assert.Equal(200, status);
        Assert.Equal("Ann Edited", f.Db(db => db.Users.First(u => u.Id == id).Name));
        var (teamsStatus, teams) = await admin.Client.Send(Get, $"/api/users/GetTeamsByUserId/{id}");
        Assert.Equal((200, "Support"), (teamsStatus, teams.GetProperty("data")[0].GetProperty("teamName").GetString()));
    }

    [Fact]
    public async Task Update_status_sets_the_status()
    {
        var (admin, _, id) = await InvitedUserAsync();
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/users/update-status/{id}?status=InActive")).Status);
        Assert.Equal(UserStatus.InActive, f.Db(db => db.Users.First(u => u.Id == id).Status));
    }

    [Fact]
    public async Task An_invited_user_accepts_with_the_token_and_cannot_be_reinvited_after()
    {
        var (admin, _, id) = await InvitedUserAsync();
        // The reinvite answers whether the mail went out (mail delivery is not this test's concern).
        Assert.Contains((await admin.Client.Send(Get, $"/api/users/reinvite-user/{id}")).Status, new[] { 200, 500 });
        string token;
        using (var scope = f.Services.CreateScope())
            token = scope.ServiceProvider.GetRequiredService<IJwtToken>().GenerateAddUserToken(f.Db(db => db.Users.First(u => u.Id == id)));
        var anonymous = f.CreateClient();
        // A tampered token is refused before the real one is used once.
        Assert.Equal(400, (await anonymous.Send(Post, "/api/users/verify/token", new { token = token + "x", password = "N3w-pass" })).Status);
        Assert.Equal(200, (await anonymous.Send(Post, "/api/users/verify/token", new { token, password = "N3w-pass" })).Status);
        var user = f.Db(db => db.Users.First(u => u.Id == id));
        // The stored password is a hash and is checked against the plain text.
        Assert.True(user.Status == UserStatus.Active && PasswordHasher.VerifyPassword("N3w-pass", user.Password!));
        // Once the user is active, a reinvite answers 409.
        Assert.Equal(409, (await admin.Client.Send(Get, $"/api/users/reinvite-user/{id}")).Status);
    }

    [Fact]
    public async Task Delete_user_hands_what_the_user_made_to_the_reassigned_user()
    {
        var (admin, _, id) = await InvitedUserAsync();
        var tagId = Guid.NewGuid();
        // The tag belongs to the admin's account but was made by the invitee.
        f.Db(db => { db.Tags.Add(new Tag { Id = tagId, Name = "vip", UserId = admin.UserId, CreatedById = id }); return db.SaveChanges(); });
        var (status, _) = await admin.Client.Send(Delete, $"/api/users/{id}", new { reassignedId = admin.UserId });
        Assert.Equal(200, status);
        // The delete only marks the user Deleted; the row stays.
        Assert.Equal(UserStatus.Deleted, f.Db(db => db.Users.First(u => u.Id == id).Status));
        // Rows the user made are handed to reassignedId from the body.
        Assert.Equal(admin.UserId, f.Db(db => db.Tags.First(t => t.Id == tagId).CreatedById));
    }

    [Fact]
    public async Task Profile_and_editor_image_upload()
    {
        var admin = await f.AdminAsync();
        var (status, body) = await admin.Client.Send(Get, "/api/users/user/profile");
        Assert.Equal((200, admin.UserId), (status, body.GetProperty("data").GetProperty("id").GetGuid()));
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent([137, 80, 78, 71]);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(file, "Upload", "logo.png");
        // Sent without the admin's credentials; the test expects errno 1 in the body.
        var upload = await f.CreateClient().PostAsync("/api/users/upload-image", form);
        Assert.Contains("\"errno\":1", await upload.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task General_settings_are_read_and_updated_for_the_account()
    {
        var admin = await f.AdminAsync();
        Assert.Equal(200, (await admin.Client.Send(Get, "/api/general-settings")).Status);
        // The row is found by the signed-in user, as the check below shows.
        var (status, body) = await admin.Client.Send(Put, "/api/general-settings/1", new { dateFormat = "yyyy-MM-dd", timeFormat = "HH:mm", timeZone = "Europe/Berlin" });
        Assert.Equal(200, status);
        Assert.False(string.IsNullOrEmpty(body.GetProperty("data").GetString()));
        Assert.Equal("Europe/Berlin", f.Db(db => db.UserSettings.First(s => s.UserId == admin.UserId).TimeZone));
        // Leaving out the time format and zone is refused.
        Assert.Equal(400, (await admin.Client.Send(Put, "/api/general-settings/1", new { dateFormat = "yyyy-MM-dd" })).Status);
    }

    [Fact]
    public async Task Ticket_notification_settings_are_made_on_update_and_read()
    {
        var admin = await f.AdminAsync();
        // The account has no ticket notification row until the first update creates it, even from
        // an empty body.
        Assert.Equal(404, (await admin.Client.Send(Get, "/api/ticket-notification")).Status);
        Assert.Equal(200, (await admin.Client.Send(Put, "/api/ticket-notification/1", new { })).Status);
        var (status, body) = await admin.Client.Send(Get, "/api/ticket-notification");
        Assert.Equal((200, admin.UserId), (status, body.GetProperty("data").GetProperty("userId").GetGuid()));
    }

    [Fact]
    public async Task Audit_log_lists_what_the_settings_wrote()
    {
        var admin = await f.AdminAsync();
        await f.RoleAsync(admin.Client, "Auditors");
        // RoleAsync leaves an audit entry that this search finds.
        var (status, body) = await admin.Client.Send(Get, "/api/audit-logs?Search=Auditors&ActionCategory=Role&SortBy=date&SortOrder=desc");
        Assert.Equal(200, status);
        Assert.Equal("Created role: Auditors", body.GetProperty("data").GetProperty("data")[0].GetProperty("description").GetString());
        var (plain, all) = await admin.Client.Send(Get, "/api/audit-logs");
        Assert.Equal(200, plain);
        Assert.Contains("Created role: Auditors", all.GetProperty("data").GetProperty("data").EnumerateArray().Select(l => l.GetProperty("description").GetString()));
    }

    [Fact]
    public async Task Dropdown_data_holds_the_account_lists()
    {
        var admin = await f.AdminAsync();
        await admin.Client.Send(Post, "/api/tags", new { name = "hot" });
        var (status, body) = await admin.Client.Send(Get, "/api/dropdown-data");
        Assert.Equal(200, status);
        Assert.Equal("hot", body.GetProperty("data").GetProperty("tags")[0].GetProperty("name").GetString());
        // The admin itself is the first entry in the users list.
        Assert.Equal(admin.UserId, body.GetProperty("data").GetProperty("users")[0].GetProperty("id").GetGuid());
    }
}
