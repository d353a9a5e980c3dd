using static obnora.Tests.Http;

namespace obnora.Tests.Settings;

// RoleController and TeamController.
public class RolesAndTeamsTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Modules_are_listed_for_building_roles()
    {
        var admin = await f.AdminAsync();
        var (status, body) = await admin.Client.Send(Get, "/api/roles/modules");
        // The role counts below rely on this same number of modules.
        Assert.Equal((200, 26), (status, body.GetProperty("data").GetProperty("modules").GetArrayLength()));
    }

    [Fact]
    public async Task A_role_is_created_with_module_permissions_and_listed()
    {
        var admin = await f.AdminAsync();
        var roleId = await f.RoleAsync(admin.Client, "Sales");
        // RoleAsync grants view on every module: one permission row per module, so 26 here.
        Assert.Equal(26, f.Db(db => db.Permissions.Count(p => p.RoleId == roleId && p.IsView)));
        Assert.Equal("Sales", (await admin.Client.Send(Get, "/api/roles")).Body.GetProperty("data")[0].GetProperty("name").GetString());
        Assert.Equal(roleId, (await admin.Client.Send(Get, "/api/roles/ddl")).Body.GetProperty("data")[0].GetProperty("id").GetGuid());
        // "sal" finds "Sales", so the search matches part of the name and ignores case.
        var (status, body) = await admin.Client.Send(Get, "/api/roles/permissions?Search=sal");
        Assert.Equal((200, "Sales"), (status, body.GetProperty("data")[0].GetProperty("roleName").GetString()));
        Assert.Equal(26, (await admin.Client.Send(Get, $"/api/roles/permission/{roleId}")).Body.GetProperty("data").GetArrayLength());
    }

    [Fact]
    public async Task A_role_is_edited()
    {
        var admin = await f.AdminAsync();
        var roleId = await f.RoleAsync(admin.Client, "Old");
        var tags = f.Db(db => db.AppModules.First(m => m.Name == "Tags").Id);
        // On edit, each entry names its module under id; on create, under appModuleId.
        var (status, _) = await admin.Client.Send(Put, $"/api/roles/{roleId}", new { id = roleId, name = "New", appmodulelists = new[] { new { id = tags, isView = true, isCreate = false, visibilityLevel = "Self" } } });
        Assert.Equal(200, status);
        var permission = f.Db(db => db.Permissions.First(p => p.RoleId == roleId && p.AppModuleId == tags));
        Assert.Equal(("New", false, Utils.Enums.RoleEnums.VisibilityLevel.Self), (f.Db(db => db.Roles.First(r => r.Id == roleId).Name), permission.IsCreate, permission.VisibilityLevel));
    }

    [Fact]
    public async Task A_role_in_use_is_kept_and_a_free_role_deleted()
    {
        var admin = await f.AdminAsync();
        var used = await f.RoleAsync(admin.Client, "Used");
        var free = await f.RoleAsync(admin.Client, "Free");
        // Signing in a user with this role puts the role in use, so deleting it answers 409.
        await f.SignInAsync(TestAccounts.NewUser(admin.UserId, used));
        Assert.Equal(409, (await admin.Client.Send(Delete, $"/api/roles/{used}")).Status);
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/roles/{free}")).Status);
        // Deleting a role removes its permission rows as well.
        Assert.False(f.Db(db => db.Roles.Any(r => r.Id == free) || db.Permissions.Any(p => p.RoleId == free)));
    }

    [Fact]
    public async Task A_team_is_created_with_members_and_read()
    {
        var admin = await f.AdminAsync();
        var member = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, null));
        var (status, _) = await admin.Client.Send(Post, "/api/teams", new { name = "Blue", userIds = new[] { member.UserId } });
        Assert.Equal(200, status);
        var team = f.Db(db => db.Teams.First(t => t.UserId == admin.UserId));
        Assert.True(f.Db(db => db.UserTeams.Any(ut => ut.TeamId == team.Id && ut.UserId == member.UserId)));
        // Creating a team writes an audit entry keyed by the team's id.
        Assert.True(f.Db(db => db.AuditLogs.Any(l => l.EntityId == team.Id && l.ActionType == "Create")));
        var list = (await admin.Client.Send(Get, "/api/teams?PageNumber=1&PageSize=10")).Body.GetProperty("data");
        Assert.Equal(member.UserId, list.GetProperty("data")[0].GetProperty("teams")[0].GetProperty("userId").GetGuid());
        // The account holds the one team created above.
        Assert.Equal(1, (await admin.Client.Send(Get, "/api/teams/get-teams-without-pagination")).Body.GetProperty("data").GetProperty("totalCount").GetInt32());
        Assert.Equal("Blue", (await admin.Client.Send(Get, "/api/teams/ddl")).Body.GetProperty("data")[0].GetProperty("name").GetString());
        Assert.Equal("Blue", (await admin.Client.Send(Get, $"/api/teams/{team.Id}")).Body.GetProperty("data").GetProperty("name").GetString());
        Assert.Equal(member.UserId, (await admin.Client.Send(Get, "/api/teams/user-ddl")).Body.GetProperty("data")[0].GetProperty("id").GetGuid());
        Assert.Equal(member.UserId, (await admin.Client.Send(Get, "/api/teams/list")).Body.GetProperty("data")[0].GetProperty("id").GetGuid());
        Assert.Equal(200, (await admin.Client.Send(Get, "/api/teams/users")).Status);
        Assert.Equal(404, (await admin.Client.Send(Get, "/api/teams/license-ddl")).Status);
    }

    [Fact]
    public async Task A_team_is_renamed_with_new_members()
    {
        var admin = await f.AdminAsync();
        var a = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, null));
        var b = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, null));
        await admin.Client.Send(Post, "/api/teams", new { name = "Red", userIds = new[] { a.UserId } });
        var teamId = f.Db(db => db.Teams.First(t => t.UserId == admin.UserId).Id);
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/teams/{teamId}", new { name = "Green", userIds = new[] { b.UserId } })).Status);
        // Single: the update replaces the members, so a is gone and b is the only one left.
        Assert.Equal(b.UserId, f.Db(db => db.UserTeams.Single(ut => ut.TeamId == teamId).UserId));
        Assert.Equal("Green", f.Db(db => db.Teams.First(t => t.Id == teamId).Name));
    }

    [Fact]
    public async Task Deleting_a_team_moves_its_members_to_the_other_team()
    {
        var admin = await f.AdminAsync();
        var a = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, null));
        foreach (var name in new[] { "One", "Two", "Three" })
            await admin.Client.Send(Post, "/api/teams", new { name, userIds = new[] { a.UserId } });
        var ids = f.Db(db => db.Teams.Where(t => t.UserId == admin.UserId).ToDictionary(t => t.Name, t => t.Id));
        // The member was in all three teams. Moving One's members into Two leaves Two with one
        // row, not two.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/teams/{ids["One"]}?TeamId={ids["Two"]}")).Status);
        Assert.Equal(1, f.Db(db => db.UserTeams.Count(ut => ut.TeamId == ids["Two"])));
        // This route also deletes the team, since Three is gone by the next check.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/teams/user-team?id={ids["Three"]}&TeamId={ids["Two"]}")).Status);
        Assert.False(f.Db(db => db.Teams.Any(t => t.Id == ids["Three"] || t.Id == ids["One"])));
    }
}
