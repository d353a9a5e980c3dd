using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using obnora.Models;
using static obnora.Tests.Http;

namespace obnora.Tests.Contacts;

// Makes contacts, organizations, roles and deals for the group C tests, through the routes where a route makes them.
public static class Crm
{
    /// <summary>
    /// Null email and phone go out as JSON nulls. The team and user lists are never both filled,
    /// since both together give 409.
    /// </summary>
    public static object ContactBody(string first, string? last = null, string? email = null, string? phone = null, Guid? orgId = null,
        Guid[]? teamIds = null, string? dealId = null) =>
        new { firstName = first, lastName = last, email, phone, countryCode = "US-1", organizationId = orgId, dealId, customFields = Array.Empty<object>(), teamIds = teamIds ?? [], userIds = Array.Empty<Guid>() };

    /// <summary>
    /// A random email keeps the email duplicate check from refusing a second organization.
    /// </summary>
    public static object OrganizationBody(string name, Guid[]? teamIds = null) => new
    {
        organizationName = name, email = $"{Guid.NewGuid():N}@org.test", phoneNumber = "+15550100", countryCode = "US", address = "1 Main St",
        website = "https://org.test", description = "d", teamIds = teamIds ?? [], userIds = Array.Empty<Guid>(), customFields = Array.Empty<object>()
    };

    public static async Task<Guid> ContactAsync(this ObnoraFactory f, Signed s, string first, string? last = null, Guid? orgId = null, Guid[]? teamIds = null)
    {
        var (status, body) = await s.Client.Send(Post, "/api/contacts", ContactBody(first, last, orgId: orgId, teamIds: teamIds));
        Assert.True(status == 200, body.ToString());
        // First names repeat, so the newest contact by this creator is taken.
        return f.Db(db => db.Contacts.Where(c => c.FirstName == first && c.CreatedById == s.UserId).OrderByDescending(c => c.CreatedAt).First().Id);
    }

    public static async Task<Guid> OrganizationAsync(this ObnoraFactory f, Signed s, string name, Guid[]? teamIds = null)
    {
        var (status, body) = await s.Client.Send(Post, "/api/organizations", OrganizationBody(name, teamIds));
        Assert.True(status == 200, body.ToString());
        // No ordering is needed: a second organization of the same name is refused, so the name is
        // unique per account.
        return f.Db(db => db.Organizations.First(o => o.Name == name && o.CreatedById == s.UserId).Id);
    }

    // A sub-user of the admin whose role sees contacts and organizations at the given level.
    public static async Task<Signed> SubUserAsync(this ObnoraFactory f, Signed admin, string visibility)
    {
        // Every module gets full rights at level "All". Only Contacts and Organizations get the
        // given level.
        var modules = f.Db(db => db.AppModules.Select(m => new { m.Id, m.Name }).ToList());
        // The random suffix lets the lookup by name below find this role and no other.
        var name = visibility + Guid.NewGuid().ToString("N")[..4];
        var (status, _) = await admin.Client.Send(Post, "/api/roles", new
        {
            name,
            appmodulelists = modules.Select(m => new { appModuleId = m.Id, isView = true, isCreate = true, isUpdate = true, isDelete = true,
                visibilityLevel = m.Name is "Contacts" or "Organizations" ? visibility : "All" })
        });
        Assert.Equal(200, status);
        var roleId = f.Db(db => db.Roles.First(r => r.Name == name).Id);
        return await f.SignInAsync(TestAccounts.NewUser(admin.UserId, roleId));
    }

    public static async Task<Guid> TeamAsync(this ObnoraFactory f, Signed admin, params Guid[] userIds)
    {
        // As above, the suffix makes the lookup by name unambiguous.
        var name = "T" + Guid.NewGuid().ToString("N")[..6];
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/teams", new { name, userIds })).Status);
        return f.Db(db => db.Teams.First(t => t.Name == name).Id);
    }

    // Deals come with the sales routes: seeded here through the DbContext.
    public static Deal Deal(this ObnoraFactory f, Guid userId, string name, Guid? contactId = null, Guid? organizationId = null)
    {
        return f.Db(db =>
        {
            // The board and deal copy their parent's Id before SaveChanges, so that Id must hold
            // its value from construction.
            var pipeline = new Pipeline { Name = "P " + name, UserId = userId };
            var board = new Board { Name = "New", Color = "#fff", PipelineId = pipeline.Id };
            // The amount is non-null here; one organization test sets it to null later.
            var deal = new Deal { Name = name, BoardId = board.Id, UserId = userId, ContactId = contactId, OrganizationId = organizationId, Amount = 10 };
            db.AddRange(pipeline, board, deal);
            db.SaveChanges();
            return deal;
        });
    }

    public static async Task<(int Status, JsonElement Body)> SendForm(this HttpClient c, HttpMethod method, string url, string fileName, byte[] bytes, params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (n, v) in fields) form.Add(new StringContent(v), n);
        var file = new ByteArrayContent(bytes);
        // The content type is text/plain even for logo.png.
        file.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        // The part name chooses the handler: "logo" for an organization, "File" for an attachment.
        form.Add(file, fileName == "logo.png" ? "logo" : "File", fileName); // an organization's logo, else an attachment
        var response = await c.SendAsync(new HttpRequestMessage(method, url) { Content = form });
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement. Clone lets the element outlive its
        // JsonDocument.
        return ((int)response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    // Follows the signed link that download-attachment answers (it points at the storage stand-in).
    public static async Task<byte[]> DownloadAsync(this HttpClient c, string url)
    {
        var (status, body) = await c.Send(Get, url);
        Assert.Equal(200, status);
        using var plain = new HttpClient();
        return await plain.GetByteArrayAsync(body.GetProperty("data").GetString());
    }

    /// <summary>
    /// Texts expects "data" to be an array.
    /// </summary>
    public static string[] Texts(this JsonElement body, string property) =>
        body.GetProperty("data").EnumerateArray().Select(x => x.GetProperty(property).GetString()!).ToArray();

    public static string[] Names(this JsonElement items, string property) =>
        items.EnumerateArray().Select(x => x.GetProperty(property).GetString()!).ToArray();
}
