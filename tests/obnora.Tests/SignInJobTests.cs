/*
 * Drives each sign-in endpoint end to end over HTTP against the app hosted by ObnoraFactory, then
 * checks the result both in the HTTP status or JSON body and directly in the database through
 * factory.Db. Each test starts from a fresh address from NewEmail, usually registered and logged
 * in by NewUser, so tests share no user rows. Codes the server sends are read back from the mail
 * and SMS outboxes with a regular expression, which ties each test to the wording of those
 * messages. The order of calls inside a test matters, since each step depends on state the
 * previous one left on the user.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using obnora.Utils.Enums;
using OtpNet;
using OtpType = obnora.Utils.Enums.OtpType;
using static obnora.Tests.SignIn;

namespace obnora.Tests;

// One test per sign-in job (api/auth, api/account, api/OTP, api/authenticator, api/profile), over HTTP.
public class SignInJobTests(ObnoraFactory factory) : IClassFixture<ObnoraFactory>
{
    /// <summary>
    /// xUnit builds a new instance of this class for every test, so each test gets its own client
    /// while the factory, and the app and database behind it, is shared through IClassFixture.
    /// </summary>
    private readonly HttpClient client = factory.CreateClient();
    /// <summary>
    /// Short aliases keep the client.Call lines readable; they are static because HttpMethod
    /// instances carry no per-test state.
    /// </summary>
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put;

    [Fact]
    public async Task Register_verify_login_me_update_new_user_logout()
    {
        var email = NewEmail();
        var token = await NewUser(client, email);
        var user = factory.Db(db => db.Users.Single(u => u.Email == email));
        Assert.Equal(UserStatus.Active, user.Status);
        Assert.True(user.IsFirstLogin);

        // the logo went to the storage stand-in
        var logo = factory.Db(db => db.Organizations.Single(o => o.UserId == user.Id).Logo)!;
        Assert.StartsWith("/organizationLogo/", logo);
        // Uri.EscapeDataString turns the slashes in the stored logo path into %2F, so
        // "/organizationLogo/x" is looked up as the single file name "%2ForganizationLogo%2Fx" in
        // the outbox folder.
        Assert.Equal("PNG-logo-bytes", File.ReadAllText(Path.Combine("/tmp/obnora-stubs/gcs/data/obnora", Uri.EscapeDataString(logo))));

        var (status, me) = await client.Call(Post, "/api/auth/me", token);
        Assert.Equal(200, status);
        Assert.Equal(email, me.GetProperty("data").GetProperty("email").GetString());

        Assert.Equal(200, (await client.Call(Put, $"/api/auth/update-new-user?userId={user.Id}", token)).status);
        Assert.False(factory.Db(db => db.Users.Single(u => u.Id == user.Id).IsFirstLogin));

        Assert.Equal(200, (await client.Call(Post, "/api/auth/logout", token)).status);
        // The same token is refused after logout, so logout is enforced server-side and not just
        // by the client dropping the token.
        Assert.Equal(401, (await client.Call(Post, "/api/auth/me", token)).status);
    }

    [Fact]
    public async Task Email_two_factor_then_login_with_the_mailed_code_and_phone_verification()
    {
        var email = NewEmail();
        // Random.Next excludes its upper bound, so the suffix is seven digits from 1000000 to
        // 9999998, which keeps parallel tests from sharing a phone number.
        var phone = "+1555" + Random.Shared.Next(1000000, 9999999);
        var token = await NewUser(client, email, phone: phone);

        Assert.Equal(200, (await client.Call(Post, $"/api/auth/email-verification?email={email}", null)).status);
        // For this address the count passed to Mail is 2 here and 3 later, so it rises with each
        // further message the test expects; the pattern captures the code inside the first bold
        // tag.
        var code = await Mail(email, 2, @"<b>(\w+)</b>");
        Assert.Equal(200, (await client.Call(Post, $"/api/auth/verify-emailotp?emailotp={code}&IsEmailEnable=true", token)).status);
        Assert.True(factory.Db(db => db.Users.Single(u => u.Email == email).IsEmailEnable));

        // with e-mail 2FA on, login mails a code instead of a token; the code then lets the user in
        var (status, body) = await client.Call(Post, "/api/auth/login", null, new { email, password = "Secret#123" });
        Assert.Equal(200, status);
        Assert.True(body.GetProperty("data").GetProperty("isTwoFactorAuth").GetBoolean());
        code = await Mail(email, 3, @"<b>(\w+)</b>");
        (status, body) = await client.Call(Post, "/api/auth/login", null, new { email, password = "Secret#123", otpCode = code });
        Assert.Equal(200, status);
        Assert.True(body.GetProperty("data").TryGetProperty("token", out _));

        Assert.Equal(200, (await client.Call(Post, $"/api/auth/phone-verification?phone={Uri.EscapeDataString(phone)}", token)).status);
        var sms = File.ReadLines("/tmp/obnora-stubs/sms/outbox.jsonl").Last(l => l.Contains(phone));
        // The SMS body is taken to end with the code, so the range operator keeps its last six
        // characters.
        var smsCode = JsonDocument.Parse(sms).RootElement.GetProperty("Body").GetString()![^6..];
        Assert.Equal(200, (await client.Call(Post, $"/api/auth/verify-phoneotp?phoneotp={smsCode}", token)).status);
        Assert.True(factory.Db(db => db.Users.Single(u => u.Email == email).IsPhoneEnable));
    }

    [Fact]
    public async Task Google_register_signs_a_new_user_in()
    {
        var email = NewEmail();
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes("obnora-google-sign-in-stand-in-key-0123456789"));
        // The ID token names accounts.google.com as issuer and obnora as audience, expires in five
        // minutes and is signed with HMAC-SHA256 over the key above; registration succeeds only if
        // the server validates it against these values.
        var idToken = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("https://accounts.google.com", "obnora",
            [new("email", email), new("name", "Grace Hopper")], expires: DateTime.UtcNow.AddMinutes(5),
            signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256)));

        var (status, body) = await client.Call(Post, $"/api/auth/google/register?idToken={idToken}");
        Assert.Equal(200, status);
        // GetProperty is case-sensitive, and this response is read under "Data" while the other
        // endpoints in this file are read under "data".
        Assert.Equal(200, (await client.Call(Post, "/api/auth/me", body.GetProperty("Data").GetProperty("token").GetString())).status);
        Assert.Equal("Grace Hopper", factory.Db(db => db.Users.Single(u => u.Email == email).Name));
        // A value that is not a signed JWT is expected to end in a 500 status, not a 4xx.
        Assert.Equal(500, (await client.Call(Post, "/api/auth/google/register?idToken=forged.token.value")).status);
    }

    [Fact]
    public async Task Forgot_and_reset_password_change_the_password()
    {
        var email = NewEmail();
        await NewUser(client, email);
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["Email"] = email });
        Assert.Equal(200, (int)(await client.PostAsync("/api/account/forgot-password", form)).StatusCode);
        var otp = await Mail(email, 2, @"otp=(\w+)");

        var reset = new { email, otp, password = "N3w#Secret", confirmPassword = "N3w#Secret" };
        // The with expression copies the anonymous object with only otp replaced, so the failing
        // call differs from the passing one in that field alone.
        Assert.Equal(409, (await client.Call(Post, "/api/account/reset-password", null, reset with { otp = "wrong" })).status);
        Assert.Equal(200, (await client.Call(Post, "/api/account/reset-password", null, reset)).status);
        // Waiting for the third mail confirms that a reset sends a notice; the pattern only checks
        // that the mail contains that marker.
        await Mail(email, 3, "(CRM)");
        // The old password now returns 409, the same status this API uses for other refused
        // credentials.
        Assert.Equal(409, (await client.Call(Post, "/api/auth/login", null, new { email, password = "Secret#123" })).status);
        await Login(client, email, "N3w#Secret");
    }

    [Fact]
    public async Task Otp_send_and_verify_refuse_wrong_and_expired_codes()
    {
        var email = NewEmail();
        var token = await NewUser(client, email);
        var send = new { mode = OtpTargetType.Email, type = OtpType.MFAOTP };
        Assert.Equal(200, (await client.Call(Post, "/api/OTP/send-otp", token, send)).status);
        var code = await Mail(email, 2, @"<b>(\d+)</b>");

        // The wrong code is picked so it can never equal the real one, even when the mailed code
        // happens to be 111111.
        var wrong = code == "111111" ? "222222" : "111111";
        Assert.Equal(400, (await client.Call(Post, "/api/OTP/verify-otp", token, new { send.mode, send.type, code = wrong })).status);
        // A correct code returns 202, not 200, and stamps LastMfaVerifiedAt on the user.
        Assert.Equal(202, (await client.Call(Post, "/api/OTP/verify-otp", token, new { send.mode, send.type, code })).status);
        Assert.NotNull(factory.Db(db => db.Users.Single(u => u.Email == email).LastMfaVerifiedAt));
        // Sending the same code again fails, so a code can be used only once.
        Assert.Equal(400, (await client.Call(Post, "/api/OTP/verify-otp", token, new { send.mode, send.type, code })).status);

        await client.Call(Post, "/api/OTP/send-otp", token, send);
        code = await Mail(email, 3, @"<b>(\d+)</b>");
        // ExecuteUpdate writes straight to the database without loading the entity, moving this
        // code's expiry one minute into the past so the next verify sees it as expired.
        factory.Db(db => db.OtpCodes.Where(o => o.Code == code).ExecuteUpdate(s => s.SetProperty(o => o.ExpiresAt, DateTime.UtcNow.AddMinutes(-1))));
        Assert.Equal(400, (await client.Call(Post, "/api/OTP/verify-otp", token, new { send.mode, send.type, code })).status);
    }

    [Fact]
    public async Task Authenticator_token_is_set_read_and_removed()
    {
        var email = NewEmail();
        var token = await NewUser(client, email);
        Assert.Equal(200, (await client.Call(Post, "/api/authenticator/set-auth-token", token, new { token = "JBFHX9CSUMMI2IFV" })).status);
        var (_, body) = await client.Call(Get, "/api/authenticator/auth-token", token);
        Assert.Equal("JBFHX9CSUMMI2IFV", body.GetProperty("data").GetProperty("authenticatorKey").GetString());
        // Removal is a GET request, and it clears both the stored key and IsTwoFactorEnabled.
        Assert.Equal(200, (await client.Call(Get, "/api/authenticator/remove-auth-token", token)).status);
        var user = factory.Db(db => db.Users.Single(u => u.Email == email));
        Assert.False(user.IsTwoFactorEnabled);
        Assert.Null(user.AuthenticatorKey);
    }

    [Fact]
    public async Task Profile_is_read_updated_and_its_email_changed_by_otp()
    {
        var email = NewEmail();
        var token = await NewUser(client, email);
        var (status, body) = await client.Call(Get, "/api/profile", token);
        Assert.Equal(200, status);
        Assert.Equal(email, body.GetProperty("data").GetProperty("email").GetString());
        Assert.Equal(200, (await client.Call(Put, "/api/profile/update-profile", token, new { name = "Ada King", designation = "CTO" })).status);
        Assert.Equal("Ada King", factory.Db(db => db.Users.Single(u => u.Email == email).Name));
        // The account is already active after registration, so activating it again returns a
        // conflict.
        Assert.Equal(409, (await client.Call(Put, "/api/profile/activate-account", token)).status);

        Assert.Equal(403, (await client.Call(Post, "/api/profile/add-profile-email", token, new { email = NewEmail() })).status); // not before the password and the old address's OTP
        Assert.Equal(409, (await client.Call(Post, "/api/profile/profile-verify-pass", token, new { password = "nope" })).status);
        // A correct password triggers a mail to the current address; the 409 above shows a wrong
        // one does not proceed.
        Assert.Equal(200, (await client.Call(Post, "/api/profile/profile-verify-pass", token, new { password = "Secret#123" })).status);
        var otp = await Mail(email, 2, @"<b>(\d+)</b>");
        Assert.Equal(200, (await client.Call(Post, "/api/profile/profile-otp-code-confirmation", token, new { otp })).status);
        var newEmail = NewEmail();
        Assert.Equal(200, (await client.Call(Post, "/api/profile/add-profile-email", token, new { email = newEmail })).status);
        // The first mail to the new address carries the confirmation code, so the count here is 1.
        otp = await Mail(newEmail, 1, @"<b>(\d+)</b>");
        Assert.Equal(200, (await client.Call(Post, "/api/profile/new-otp-code-confirmation", token, new { otp, email = newEmail })).status);
        // Logging in with the new address and the unchanged password proves the change was saved.
        await Login(client, newEmail, "Secret#123");
    }

    [Fact]
    public async Task Mfa_is_enforced_enabled_disabled_and_verified()
    {
        var email = NewEmail();
        var token = await NewUser(client, email);
        Assert.Equal(200, (await client.Call(Post, "/api/profile/toggle-enforced-mfa", token, new { isMfa = true })).status);
        Assert.Equal(200, (await client.Call(Post, "/api/profile/configure-mfa-session", token, new { timeoutType = (int)TimeoutTypeEnum.Fix, timeout = 90 })).status);
        Assert.Equal(200, (await client.Call(Post, "/api/profile/configure-logout-session", token, new { timeoutType = (int)LogoutTimeoutTypeEnum.Custom, timeout = 45 })).status);
        var user = factory.Db(db => db.Users.Single(u => u.Email == email));
        Assert.True(user.IsAdmin2FaConfigured);
        // Timeouts are split into hour and minute strings: the fixed 90 minutes becomes ("1",
        // "30") and the custom 45 minutes becomes ("0", "45").
        Assert.Equal(("1", "30", "0", "45"), (user.MfaTimeoutHour, user.MfaTimeoutMinutes, user.LogoutTimeoutHour, user.LogoutTimeoutMinute));

        // enable with the mailed MFA code; "me" reports the fixed MFA window as expired until verify-complete
        await client.Call(Post, "/api/OTP/send-otp", token, new { mode = OtpTargetType.Email, type = OtpType.MFAOTP });
        var code = await Mail(email, 2, @"<b>(\d+)</b>");
        // A code that does not match the mailed one is refused with 400 before the real code
        // enables MFA.
        Assert.Equal(400, (await client.Call(Post, "/api/profile/enable-mfa", token, new { code = "000000" })).status);
        Assert.Equal(200, (await client.Call(Post, "/api/profile/enable-mfa", token, new { code })).status);
        // Setting the last verification 25 hours back puts it well outside the 90-minute window,
        // so "me" should report the MFA timeout as expired.
        factory.Db(db => db.Users.Where(u => u.Email == email).ExecuteUpdate(s => s.SetProperty(u => u.LastMfaVerifiedAt, DateTime.UtcNow.AddHours(-25))));
        var (_, me) = await client.Call(Post, "/api/auth/me", token);
        Assert.True(me.GetProperty("data").GetProperty("otpTimeoutExpired").GetBoolean());
        // verify-complete needs no code in its body and resets the window, which the next "me"
        // confirms.
        Assert.Equal(200, (await client.Call(Post, "/api/profile/2fa/verify-complete", token)).status);
        (_, me) = await client.Call(Post, "/api/auth/me", token);
        Assert.False(me.GetProperty("data").GetProperty("otpTimeoutExpired").GetBoolean());

        // disable with the authenticator's TOTP
        await client.Call(Post, "/api/authenticator/set-auth-token", token, new { token = "JBFHX9CSUMMI2IFV" });
        // OtpNet computes the current time-based code from the same Base32 key stored above, so
        // the server accepts it as the authenticator's code when disabling MFA.
        var totp = new Totp(Base32Encoding.ToBytes("JBFHX9CSUMMI2IFV")).ComputeTotp();
        Assert.Equal(200, (await client.Call(Post, "/api/profile/disable-mfa", token, new { code = totp })).status);
        Assert.False(factory.Db(db => db.Users.Single(u => u.Email == email).Is2FaEnabled));
        // Is2FaEnabled can also be turned back on directly through this PUT, with no code
        // required.
        Assert.Equal(200, (await client.Call(Put, "/api/profile/update-2fa-enabled", token, new { is2FaEnabled = true })).status);
        Assert.True(factory.Db(db => db.Users.Single(u => u.Email == email).Is2FaEnabled));
    }
}
