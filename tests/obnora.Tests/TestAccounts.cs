using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using obnora.Configurations;
using obnora.Configurations.PasswordConfigurations;
using obnora.Models;
using obnora.Utils.Enums;

namespace obnora.Tests;

/// <summary>
/// Pairs a client that sends the user's JWT on every request with that user's id.
/// </summary>
public record Signed(HttpClient Client, Guid UserId);

public static class Http
{
    public static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;
}

public static class TestAccounts
{
    // Writes the user as AuthRepo.RegisterUser makes it (bcrypt password, UserSetting row), signs it in through
    // POST api/auth/login and returns a client carrying its JWT.
    public static async Task<Signed> SignInAsync(this ObnoraFactory factory, User user, string password = "Passw0rd!")
    {
        var client = factory.CreateClient();
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        user.Password = PasswordHasher.HashPassword(password);
        // These are the same settings registration gives, so the login token carries the same
        // Timezone and Currency claims.
        user.Setting = new UserSetting { UserId = user.Id, DateFormat = "dd MMMM, yyyy", Currency = "USD", TimeFormat = "HH:mm:ss", TimeZone = "America/Detroit" };
        db.Users.Add(user);
        await db.SaveChangesAsync();
        var token = await SignIn.Login(client, user.Email, password);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return new Signed(client, user.Id);
    }

    /// <summary>
    /// The user has no parent and no role.
    /// </summary>
    public static Task<Signed> AdminAsync(this ObnoraFactory factory) => factory.SignInAsync(NewUser(null, null));

    public static User NewUser(Guid? parentId, Guid? roleId) => new()
    {
        Name = "U " + Guid.NewGuid().ToString("N")[..6], Email = Guid.NewGuid().ToString("N")[..10] + "@obnora.test",
        Status = UserStatus.Active, ParentId = parentId, RoleId = roleId
    };

    public static async Task<(int Status, JsonElement Body)> Send(this HttpClient c, HttpMethod method, string url, object? body = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) };
        var response = await c.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Clone makes the element independent of its JsonDocument, so it stays readable after the
        // document is gone.
        return ((int)response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    // A role that may see every module, with the given visibility on note templates.
    public static async Task<Guid> RoleAsync(this ObnoraFactory factory, HttpClient admin, string name, string noteVisibility = "All")
    {
        // Every module gets full rights and "All" visibility, except NoteTemplates, which takes
        // `noteVisibility`.
        var modules = factory.Db(db => db.AppModules.Select(m => new { m.Id, m.Name }).ToList());
        var (status, _) = await admin.Send(HttpMethod.Post, "/api/roles", new
        {
            name,
            appmodulelists = modules.Select(m => new { appModuleId = m.Id, isView = true, isCreate = true, isUpdate = true, isDelete = true,
                visibilityLevel = m.Name == "NoteTemplates" ? noteVisibility : "All" })
        });
        Assert.Equal(200, status);
        // The id is looked up by name, newest first, so a name used twice returns the role just
        // made.
        return factory.Db(db => db.Roles.Where(r => r.Name == name).OrderByDescending(r => r.CreatedAt).First().Id);
    }
}
