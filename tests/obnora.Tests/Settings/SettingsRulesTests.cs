/*
 * Checks settings rules over HTTP with signed-in users of one or two accounts, reading rows back
 * through f.Db to find ids or confirm changes. Note templates are listed by the visibility level
 * of the caller's role and its teams. Cross-account requests are expected to give 404, and
 * duplicates 409. The later tests cover refusing a role with no permission, reordering custom
 * fields into used and unused lists, and paging and sorting of tags and users.
 */
using obnora.Models;
using obnora.Utils.Enums;
using static obnora.Tests.Http;

namespace obnora.Tests.Settings;

// The rules the settings jobs rest on: visibility levels of a role, account scoping, custom field indexing,
// pagination and sorting.
public class SettingsRulesTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Note_templates_follow_the_visibility_level_of_the_role()
    {
        var admin = await f.AdminAsync();
        // A random six-character suffix keeps the category name unique across runs.
        var category = new NoteCategory { Name = "V " + Guid.NewGuid().ToString("N")[..6] };
        f.Db(db => { db.NoteCategories.Add(category); return db.SaveChanges(); });
        // Both users belong to the admin's account. Their roles are given the visibility levels
        // Team and Self, whose effect the listings below compare.
        var member = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, await f.RoleAsync(admin.Client, "TeamView", "Team")));
        var loner = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, await f.RoleAsync(admin.Client, "SelfView", "Self")));
        await admin.Client.Send(Post, "/api/teams", new { name = "Notes", userIds = new[] { member.UserId } });
        var teamId = f.Db(db => db.Teams.First(t => t.UserId == admin.UserId).Id);
        // The template is shared with the team that holds member. The loner's copy below keeps
        // teamIds but is Personal.
        var shared = new { name = "Shared", categoryId = category.Id.ToString(), note = "x", accessType = "Shared", teamIds = new[] { teamId.ToString() } };
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/note-templates", shared)).Status);
        Assert.Equal(200, (await loner.Client.Send(Post, "/api/note-templates", shared with { name = "Mine", accessType = "Personal" })).Status);

        // A 404 from the listing is read as an empty list.
        async Task<string[]> Names(Signed s)
        {
            var (status, body) = await s.Client.Send(Get, "/api/note-templates");
            return status == 404 ? [] : body.GetProperty("data").GetProperty("paginatedData").EnumerateArray().Select(t => t.GetProperty("name").GetString()!).ToArray();
        }
        // The admin sees the team template but not the loner's personal one. The team member sees
        // it through the team, and the loner sees only its own.
        Assert.Equal(["Shared"], await Names(admin));
        Assert.Equal(["Shared"], await Names(member));
        Assert.Equal(["Mine"], await Names(loner));
    }

    [Fact]
    public async Task A_role_without_the_note_templates_module_lists_its_own_templates()
    {
        var admin = await f.AdminAsync();
        var category = new NoteCategory { Name = "W " + Guid.NewGuid().ToString("N")[..6] };
        f.Db(db => { db.NoteCategories.Add(category); return db.SaveChanges(); });
        var tags = f.Db(db => db.AppModules.First(m => m.Name == "Tags").Id);
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/roles", new { name = "TagsOnly", appmodulelists = new[] { new { appModuleId = tags, isView = true, visibilityLevel = "All" } } })).Status);
        // First() relies on TagsOnly being the account's only role.
        var member = await f.SignInAsync(TestAccounts.NewUser(admin.UserId, f.Db(db => db.Roles.First(r => r.UserId == admin.UserId).Id)));
        Assert.Equal(200, (await member.Client.Send(Post, "/api/note-templates", new { name = "Own", categoryId = category.Id.ToString(), note = "x", accessType = "Personal" })).Status);
        var (status, body) = await member.Client.Send(Get, "/api/note-templates");
        Assert.Equal((200, "Own"), (status, body.GetProperty("data").GetProperty("paginatedData")[0].GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Another_account_cannot_reach_the_settings_of_this_one()
    {
        var admin = await f.AdminAsync();
        var other = await f.AdminAsync();
        await admin.Client.Send(Post, "/api/tags", new { name = "mine" });
        var tagId = f.Db(db => db.Tags.First(t => t.UserId == admin.UserId).Id);
        // The second admin reaches neither the first admin's tag nor its user; both give 404.
        Assert.Equal(404, (await other.Client.Send(Delete, $"/api/tags/{tagId}")).Status);
        var (_, user) = await admin.Client.Send(Post, "/api/users/add-user", new { name = "Kim", email = Guid.NewGuid().ToString("N")[..8] + "@obnora.test", roleId = await f.RoleAsync(admin.Client, "R") });
        var userId = user.GetProperty("data").GetProperty("id").GetGuid();
        Assert.Equal(404, (await other.Client.Send(Put, $"/api/users/update-status/{userId}?status=InActive")).Status);
        // A repeated email gives 409, even with a random role id.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/users/add-user", new { name = "Kim", email = f.Db(db => db.Users.First(u => u.Id == userId).Email), roleId = Guid.NewGuid() })).Status);
        // A role named r clashes with the existing R, so names are compared without regard to
        // case. The clash is reported even with an empty module list.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/roles", new { name = "r", appmodulelists = Array.Empty<object>() })).Status);
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/roles", new { name = "R", appmodulelists = new[] { new { appModuleId = Guid.NewGuid(), isView = true } } })).Status);
    }

    [Fact]
    public async Task A_role_without_any_permission_is_refused()
    {
        var admin = await f.AdminAsync();
        var module = f.Db(db => db.AppModules.First().Id);
        // A module entry with isView false grants nothing, so the role is refused with 400 and no
        // role row is saved.
        var (status, _) = await admin.Client.Send(Post, "/api/roles", new { name = "Nothing", appmodulelists = new[] { new { appModuleId = module, isView = false } } });
        Assert.Equal(400, status);
        Assert.False(f.Db(db => db.Roles.Any(r => r.UserId == admin.UserId)));
    }

    [Fact]
    public async Task Custom_field_indexing_splits_used_and_unused_fields()
    {
        var admin = await f.AdminAsync();
        foreach (var name in new[] { "A", "B", "C" })
            await admin.Client.Send(Post, "/api/custom-fields-configuration", new { fieldName = name, fieldType = "Text", fieldFor = "Contact" });
        // Maps each field name to its id for the indexing request.
        var ids = f.Db(db => db.CustomFieldContacts.Where(c => c.UserId == admin.UserId).ToDictionary(c => c.FieldName, c => c.Id));
        // C and A are marked used at indexes 0 and 1, and B unused at index 2.
        var (status, _) = await admin.Client.Send(Put, "/api/custom-fields-configuration/update-custom-field-indexing", new
        {
            fieldFor = "Contact",
            usedCustomFields = new[] { new { id = ids["C"], index = 0 }, new { id = ids["A"], index = 1 } },
            unUsedCustomFields = new[] { new { id = ids["B"], index = 2 } }
        });
        Assert.Equal(200, status);
        var body = (await admin.Client.Send(Get, "/api/custom-fields-configuration/UnusedCustomField?customFieldFor=Contact")).Body.GetProperty("data");
        // The used fields come back under unSortedCustomField in index order, C then A, and the
        // unused B comes back under sortedCustomField.
        Assert.Equal(new[] { "C", "A" }, body.GetProperty("unSortedCustomField").EnumerateArray().Select(x => x.GetProperty("fieldName").GetString()));
        Assert.Equal("B", body.GetProperty("sortedCustomField")[0].GetProperty("fieldName").GetString());
        // With order=asc&sortBy=fieldName, the used fields are sorted by name instead, A then C.
        body = (await admin.Client.Send(Get, "/api/custom-fields-configuration/UnusedCustomField?customFieldFor=Contact&order=asc&sortBy=fieldName")).Body.GetProperty("data");
        Assert.Equal(new[] { "A", "C" }, body.GetProperty("unSortedCustomField").EnumerateArray().Select(x => x.GetProperty("fieldName").GetString()));
    }

    [Fact]
    public async Task Lists_page_and_sort()
    {
        var admin = await f.AdminAsync();
        foreach (var name in new[] { "b", "c", "a" })
            await admin.Client.Send(Post, "/api/tags", new { name });
        // Sorting b, c and a by name descending gives c, b, a. Page 1 of size 2 holds c and b, and
        // 3 tags make 2 pages with a next one.
        var tags = (await admin.Client.Send(Get, "/api/tags?PageNumber=1&PageSize=2&order=desc&sortBy=name")).Body.GetProperty("data");
        Assert.Equal(new[] { "c", "b" }, tags.GetProperty("data").GetProperty("tags").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        Assert.Equal((3, 2, true), (tags.GetProperty("totaltags").GetInt32(), tags.GetProperty("totalpages").GetInt32(), tags.GetProperty("hasnext").GetBoolean()));
        foreach (var name in new[] { "Zed", "Amy", "Bob" })
        {
            var user = TestAccounts.NewUser(admin.UserId, null);
            user.Name = name;
            await f.SignInAsync(user);
        }
        // Sorted by user name ascending, Zed opens page 2, which is the last page, so there is a
        // previous page but no next.
        var users = (await admin.Client.Send(Get, "/api/users?status=Active&PageNumber=2&PageSize=2&order=asc&sortBy=username")).Body.GetProperty("data");
        Assert.Equal(("Zed", 2, false, true), (users.GetProperty("data")[0].GetProperty("userName").GetString(),
            users.GetProperty("totalPages").GetInt32(), users.GetProperty("hasNext").GetBoolean(), users.GetProperty("hasPrevious").GetBoolean()));
    }
}
