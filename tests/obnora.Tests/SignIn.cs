using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using obnora.Configurations;

namespace obnora.Tests;

// Signs users up and in through the HTTP routes, reading what the program mails from postfix's Maildir.
public static class SignIn
{
    public const string Maildir = "/home/obnora/Maildir";

    /// <summary>
    /// Scans both "new" and "cur" because a Maildir message moves from new to cur once a reader has
    /// seen it. Ordering by the Date header, then by file write time, makes index count-1 the
    /// count-th mail. Addresses match case-insensitively. A mail with no HTML part gives its text
    /// body instead.
    /// </summary>
    public static string[] Mails(string to) =>
        Directory.GetFiles(Path.Combine(Maildir, "new")).Concat(Directory.GetFiles(Path.Combine(Maildir, "cur")))
            .Select(f => (file: f, msg: MimeMessage.Load(f)))
            .Where(m => m.msg.To.Mailboxes.Any(b => b.Address.Equals(to, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(m => m.msg.Date).ThenBy(m => File.GetLastWriteTimeUtc(m.file))
            .Select(m => m.msg.HtmlBody ?? m.msg.TextBody).ToArray();

    // Waits for mail number `count` to `to` and returns the first match of `pattern` in it.
    public static async Task<string> Mail(string to, int count, string pattern)
    {
        // Polls 100 times, 100 ms apart, so it waits about 10 seconds before timing out.
        for (var i = 0; i < 100; i++)
        {
            var mails = Mails(to);
            // `count` is 1-based, and `pattern` needs a capture group because group 1 is returned.
            // If nothing matches, this returns an empty string rather than throwing.
            if (mails.Length >= count) return Regex.Match(mails[count - 1], pattern).Groups[1].Value;
            await Task.Delay(100);
        }
        throw new TimeoutException($"no mail #{count} to {to}");
    }

    public static HttpRequestMessage Req(HttpMethod method, string url, string? token, object? json = null)
    {
        var req = new HttpRequestMessage(method, url);
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null) req.Content = JsonContent.Create(json);
        return req;
    }

    /// <summary>
    /// An empty response body gives a default JsonElement, and any GetProperty on it throws.
    /// </summary>
    public static async Task<(int status, JsonElement body)> Call(this HttpClient client, HttpMethod method, string url, string? token = null, object? json = null)
    {
        var res = await client.SendAsync(Req(method, url, token, json));
        var text = await res.Content.ReadAsStringAsync();
        return ((int)res.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement : default);
    }

    /// <summary>
    /// Without a phone, this generates "+1555" plus seven random digits, for example
    /// "+15551234567". The logo is sent as a named file part with an image/png content type.
    /// </summary>
    public static async Task<HttpResponseMessage> Register(HttpClient client, string email, string password, string? phone = null)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(email), "Email" }, { new StringContent(password), "Password" },
            { new StringContent("Ada Lovelace"), "FullName" }, { new StringContent("Analytical Ltd"), "OrganizationName" },
            { new StringContent(phone ?? "+1555" + Random.Shared.Next(1000000, 9999999)), "PhoneNumber" }
        };
        var logo = new ByteArrayContent("PNG-logo-bytes"u8.ToArray());
        logo.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(logo, "Logo", "logo.png");
        return await client.PostAsync("/api/auth/register", form);
    }

    // register, verify by the mailed link, log in: returns the JWT
    public static async Task<string> NewUser(HttpClient client, string email, string password = "Secret#123", string? phone = null)
    {
        Assert.Equal(200, (int)(await Register(client, email, password, phone)).StatusCode);
        var link = await Mail(email, 1, @"verify-account\?token=([\w\-\.]+)");
        Assert.Equal(200, (await client.Call(HttpMethod.Put, "/api/account/verify-email", link)).status);
        return await Login(client, email, password);
    }

    public static async Task<string> Login(HttpClient client, string email, string password)
    {
        var (status, body) = await client.Call(HttpMethod.Post, "/api/auth/login", null, new { email, password });
        Assert.Equal(200, status);
        return body.GetProperty("data").GetProperty("token").GetString()!;
    }

    /// <summary>
    /// Each call opens a fresh scope and DatabaseContext, so reads see what the database holds now
    /// rather than entities tracked earlier.
    /// </summary>
    public static T Db<T>(this ObnoraFactory factory, Func<DatabaseContext, T> read)
    {
        using var scope = factory.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<DatabaseContext>());
    }

    /// <summary>
    /// The "N" format gives 32 hex digits, so each test has its own address and Mails(to) sees only
    /// that test's messages.
    /// </summary>
    public static string NewEmail() => $"u{Guid.NewGuid():N}@example.com";
}
