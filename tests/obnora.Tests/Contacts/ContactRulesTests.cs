using static obnora.Tests.Http;

namespace obnora.Tests.Contacts;

// The rules the contact and organization jobs rest on: the role's visibility level, account scope, paging,
// search and sort of the lists, and the duplicate and required checks.
public class ContactRulesTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    private static async Task<string[]> ContactNames(Signed s, string query = "")
    {
        // A PageSize of 50 fits every record of a test on one page. A 404 counts as an empty list.
        var (status, body) = await s.Client.Send(Get, "/api/contacts?PageSize=50" + query);
        return status == 404 ? [] : body.GetProperty("data").GetProperty("records").Names("firstName");
    }

    private static async Task<string[]> OrganizationNames(Signed s, string query = "")
    {
        var (status, body) = await s.Client.Send(Get, "/api/organizations?PageSize=50" + query);
        return status == 404 ? [] : body.GetProperty("data").GetProperty("organizations").Names("organizationName");
    }

    [Fact]
    public async Task A_sub_user_sees_what_the_visibility_level_of_its_role_allows()
    {
        var admin = await f.AdminAsync();
        var self = await f.SubUserAsync(admin, "Self");
        var member = await f.SubUserAsync(admin, "Team");
        var everything = await f.SubUserAsync(admin, "All");
        // The team holds only the "Team" user.
        var team = await f.TeamAsync(admin, member.UserId);
        await f.ContactAsync(admin, "AdminOnly");
        await f.ContactAsync(admin, "ForTeam", teamIds: [team]);
        await f.ContactAsync(self, "Mine");
        await f.OrganizationAsync(admin, "OrgAdmin");
        await f.OrganizationAsync(admin, "OrgTeam", [team]);
        await f.OrganizationAsync(self, "OrgSelf");

        // The admin and the "All" role see everything. Order() is applied because this list's
        // order is not under test here.
        Assert.Equal(["AdminOnly", "ForTeam", "Mine"], (await ContactNames(admin)).Order());
        Assert.Equal(["AdminOnly", "ForTeam", "Mine"], (await ContactNames(everything)).Order());
        Assert.Equal(["Mine"], await ContactNames(self));
        // The "Team" user made no contacts itself and sees only those assigned to its team.
        Assert.Equal(["ForTeam"], await ContactNames(member));
        // Organizations come back already sorted by name.
        Assert.Equal(["OrgAdmin", "OrgSelf", "OrgTeam"], await OrganizationNames(admin));
        Assert.Equal(["OrgSelf"], await OrganizationNames(self));
        Assert.Equal(["OrgTeam"], await OrganizationNames(member));

        // The search name is the first name, a space, then the last name. A contact without a last
        // name keeps the trailing space.
        Assert.Equal(["Mine "], (await self.Client.Send(Get, "/api/search?searchTerm=i&filter=Contact")).Body.Texts("name"));
        // A search with no visible match answers 404.
        Assert.Equal(404, (await member.Client.Send(Get, "/api/search?searchTerm=adminonly&filter=All")).Status);
        Assert.Equal(["ForTeam ", "OrgTeam"], (await member.Client.Send(Get, "/api/search?searchTerm=team&filter=All")).Body.Texts("name").Order());

        // no team list and no user list: the sub-user becomes the contact's user
        Assert.Equal(200, (await self.Client.Send(Post, "/api/contacts", new { firstName = "NoLists", countryCode = "US", customFields = Array.Empty<object>() })).Status);
        // add-deal-contact also works without a dealId.
        Assert.Equal(200, (await self.Client.Send(Post, "/api/contacts/add-deal-contact", new { firstName = "NoLists2" })).Status);
        Assert.Equal(["Mine", "NoLists", "NoLists2"], (await ContactNames(self)).Order());
    }

    [Fact]
    public async Task Another_account_cannot_read_this_accounts_contacts_and_organizations()
    {
        var admin = await f.AdminAsync();
        // Each AdminAsync call makes a separate account.
        var other = await f.AdminAsync();
        var org = await f.OrganizationAsync(admin, "Private Org");
        var contact = await f.ContactAsync(admin, "Private", orgId: org);
        Assert.Equal(404, (await other.Client.Send(Get, $"/api/contacts/get-contact/{contact}")).Status);
        Assert.Equal(404, (await other.Client.Send(Get, $"/api/organizations/get-organization/{org}")).Status);
        // An update across accounts answers 404, the same as a missing contact.
        Assert.Equal(404, (await other.Client.Send(Put, $"/api/contacts/{contact}", Crm.ContactBody("Stolen"))).Status);
        Assert.Empty(await ContactNames(other));
        Assert.Empty(await OrganizationNames(other));
        Assert.Equal(404, (await other.Client.Send(Get, "/api/search?searchTerm=private&filter=All")).Status);
    }

    [Fact]
    public async Task Lists_page_search_and_sort()
    {
        var admin = await f.AdminAsync();
        foreach (var name in new[] { "Cara", "Abe", "Bea" }) await f.ContactAsync(admin, name, "Doe");
        foreach (var name in new[] { "Orb", "Ant", "Bee" }) await f.OrganizationAsync(admin, name);

        var (_, page1) = await admin.Client.Send(Get, "/api/contacts?PageNumber=1&PageSize=2&order=asc&sortBy=firstName");
        var data = page1.GetProperty("data");
        Assert.Equal(["Abe", "Bea"], data.GetProperty("records").Names("firstName"));
        // Three records with a page size of 2 give 2 pages, and page 1 has a next page.
        Assert.Equal((3, 2, true), (data.GetProperty("recordsFiltered").GetInt32(), data.GetProperty("pages").GetInt32(), data.GetProperty("hasNext").GetBoolean()));
        Assert.Equal(["Cara"], (await admin.Client.Send(Get, "/api/contacts?PageNumber=2&PageSize=2&order=asc&sortBy=firstName")).Body
            .GetProperty("data").GetProperty("records").Names("firstName"));
        // sortBy matches the field name in any case.
        Assert.Equal(["Cara", "Bea", "Abe"], await ContactNames(admin, "&order=desc&sortBy=firstname"));
        // "Be" leaves out Abe, which holds "be" only in another case.
        Assert.Equal(["Bea"], await ContactNames(admin, "&name=Be"));

        Assert.Equal(["Orb", "Bee"], (await admin.Client.Send(Get, "/api/organizations?PageSize=2&order=desc&sortBy=organizationName")).Body
            .GetProperty("data").GetProperty("organizations").Names("organizationName"));
        // The organization name filter ignores case.
        Assert.Equal(["Ant"], await OrganizationNames(admin, "&name=aN"));
        Assert.Equal(404, (await admin.Client.Send(Get, "/api/organizations?name=zzz")).Status);
    }

    [Fact]
    public async Task Duplicates_and_missing_required_fields_are_refused()
    {
        var admin = await f.AdminAsync();
        var (status, _) = await admin.Client.Send(Post, "/api/contacts", Crm.ContactBody("Jo", email: "jo@x.test", phone: "+1555001"));
        Assert.Equal(200, status);
        // The email duplicate check ignores case.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/contacts", Crm.ContactBody("Jo2", email: "JO@x.test"))).Status);
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/contacts", Crm.ContactBody("Jo3", phone: "+1555001"))).Status);
        // Sending both a team list and a user list is refused.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/contacts", new { firstName = "Both", countryCode = "US", customFields = Array.Empty<object>(), teamIds = new[] { Guid.NewGuid() }, userIds = new[] { admin.UserId } })).Status);
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/contacts", new { lastName = "NoFirst", countryCode = "US", customFields = Array.Empty<object>() })).Status);
        var other = await f.ContactAsync(admin, "Kim");
        // The duplicate check also runs on update, against other contacts.
        Assert.Equal(409, (await admin.Client.Send(Put, $"/api/contacts/{other}", Crm.ContactBody("Kim", email: "jo@x.test"))).Status);

        Assert.Equal(201, (await admin.Client.Send(Post, "/api/custom-fields-configuration", new { fieldName = "Badge", fieldType = "Text", fieldFor = "Contact", isRequired = true })).Status);
        var badge = f.Db(db => db.CustomFieldContacts.First(c => c.UserId == admin.UserId && c.FieldName == "Badge").Id);
        // A blank required custom field gives 400, with the message keyed by the field's name, and
        // nothing is saved.
        var (invalid, errors) = await admin.Client.Send(Post, "/api/contacts", new { firstName = "Cf", countryCode = "US", customFields = new[] { new { key = badge, value = "" } }, teamIds = Array.Empty<Guid>(), userIds = Array.Empty<Guid>() });
        Assert.Equal(400, invalid);
        Assert.Equal("Badge field is required!", errors.GetProperty("errors").GetProperty("Badge")[0].GetString());
        Assert.False(f.Db(db => db.Contacts.Any(c => c.FirstName == "Cf")));

        var org = await f.OrganizationAsync(admin, "Globex");
        await f.OrganizationAsync(admin, "Umbrella");
        // The organization name duplicate check ignores case.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/organizations", Crm.OrganizationBody("GLOBEX"))).Status);
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/organizations", new { organizationName = "Globex 2", email = f.Db(db => db.Organizations.Find(org)!.Email), phoneNumber = "1", countryCode = "US", address = "a", website = "w", description = "d", teamIds = Array.Empty<Guid>(), userIds = Array.Empty<Guid>() })).Status);
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/organizations", new { email = "x@y.test" })).Status);
        // The multipart update checks the name too: "umbrella" clashes with "Umbrella".
        Assert.Equal(409, (await admin.Client.SendForm(Put, $"/api/organizations/{org}", "logo.png", "p"u8.ToArray(), ("organizationName", "umbrella"), ("email", "g@x.test"))).Status);
        Assert.Equal(1, f.Db(db => db.Organizations.Count(o => o.UserId == admin.UserId && o.Name.ToLower() == "globex")));
    }
}
