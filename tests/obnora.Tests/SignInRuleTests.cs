using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.Enums;
using static obnora.Tests.SignIn;

namespace obnora.Tests;

// The rules sign-in rests on: refusals, the token's claims, stored password hashes.
public class SignInRuleTests(ObnoraFactory factory) : IClassFixture<ObnoraFactory>
{
    private readonly HttpClient client = factory.CreateClient();

    [Fact]
    public async Task Wrong_password_unknown_email_empty_field_and_taken_email_are_refused()
    {
        var email = NewEmail();
        await NewUser(client, email);
        var post = HttpMethod.Post;
        Assert.Equal(409, (await client.Call(post, "/api/auth/login", null, new { email, password = "wrong" })).status);
        Assert.Equal(404, (await client.Call(post, "/api/auth/login", null, new { email = NewEmail(), password = "x" })).status);
        // An empty field is a 400, which is distinct from a wrong password (409) and an unknown
        // address (404).
        Assert.Equal(400, (await client.Call(post, "/api/auth/login", null, new { email, password = "" })).status);
        Assert.Equal(409, (int)(await Register(client, email, "Other#123")).StatusCode);
        Assert.Equal(404, (await client.Call(post, "/api/account/reset-password", null,
            new { email = NewEmail(), otp = "x", password = "a", confirmPassword = "a" })).status);
        // Asking for a verification code for an unknown address is refused with 409.
        Assert.Equal(409, (await client.Call(post, "/api/auth/email-verification?email=" + NewEmail())).status);
    }

    [Fact]
    public async Task Pending_account_cannot_log_in_and_login_token_carries_user_and_settings()
    {
        var email = NewEmail();
        await Register(client, email, "Secret#123");
        // A registered but unverified account is refused with 409 at login.
        Assert.Equal(409, (await client.Call(HttpMethod.Post, "/api/auth/login", null, new { email, password = "Secret#123" })).status);

        var link = await Mail(email, 1, @"verify-account\?token=([\w\-\.]+)");
        Assert.Equal(200, (await client.Call(HttpMethod.Put, "/api/account/verify-email", link)).status);
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(await Login(client, email, "Secret#123"));
        var user = factory.Db(db => db.Users.Single(u => u.Email == email));
        Assert.Equal(user.Id.ToString(), jwt.Claims.Single(c => c.Type == ClaimTypes.NameIdentifier).Value);
        // These are the defaults a registered user's settings carry, and they are read back from
        // the token's claims.
        Assert.Equal("America/Detroit", jwt.Claims.Single(c => c.Type == "Timezone").Value);
        Assert.Equal("USD", jwt.Claims.Single(c => c.Type == "Currency").Value);
        // The token lives about 24 hours; the one-hour margin either side absorbs clock drift
        // during the test.
        Assert.InRange(jwt.ValidTo, DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddHours(25));

        // the password is kept as a bcrypt hash, never as typed
        Assert.StartsWith("$2", user.Password);
        Assert.True(BCrypt.Net.BCrypt.Verify("Secret#123", user.Password));
    }

    [Fact]
    public async Task An_idle_session_ends_after_the_custom_timeout_and_never_when_set_to_never()
    {
        var email = NewEmail();
        var token = await NewUser(client, email);
        // Each call sets a 30-minute idle limit and backdates the last access by 40 minutes, which
        // is 10 minutes past the limit.
        async Task<int> AfterIdle(LogoutTimeoutTypeEnum type)
        {
            Assert.Equal(200, (await client.Call(HttpMethod.Post, "/api/profile/configure-logout-session", token, new { timeoutType = (int)type, timeout = 30 })).status);
            factory.Db(db => db.Users.Where(u => u.Email == email).ExecuteUpdate(s => s.SetProperty(u => u.LastAccessAt, DateTime.UtcNow.AddMinutes(-40))));
            return (await client.Call(HttpMethod.Get, "/api/audit-logs", token)).status;
        }
        // Never must run first. After Custom ends the session, the configure call inside AfterIdle
        // would itself get 401.
        Assert.Equal(200, await AfterIdle(LogoutTimeoutTypeEnum.Never));
        Assert.Equal(401, await AfterIdle(LogoutTimeoutTypeEnum.Custom));
    }

    [Fact]
    public async Task A_reset_link_or_code_that_the_mail_server_does_not_take_is_not_answered_as_sent()
    {
        var email = NewEmail();
        await NewUser(client, email);
        var before = factory.Db(db => db.Users.Where(u => u.Email == email).Select(u => new { u.Otp, u.EmailOtp }).Single());
        // Port 1 makes SMTP unreachable for this derived host only; `using` disposes it when the
        // test ends.
        using var noMail = factory.WithWebHostBuilder(b => b.UseSetting("Smtp:Port", "1"));
        var offline = noMail.CreateClient();
        var form = new MultipartFormDataContent { { new StringContent(email), "Email" } };
        Assert.Equal(503, (int)(await offline.PostAsync("/api/account/forgot-password", form)).StatusCode);
        Assert.Equal(503, (await offline.Call(HttpMethod.Post, "/api/auth/email-verification?email=" + email)).status);
        // Anonymous objects compare by value, so this checks that neither code was changed when no
        // mail could go out.
        Assert.Equal(before, factory.Db(db => db.Users.Where(u => u.Email == email).Select(u => new { u.Otp, u.EmailOtp }).Single()));
    }
}
