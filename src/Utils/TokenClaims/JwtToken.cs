/*
 * Builds HMAC-SHA256 tokens from the Jwt:Key, Jwt:Issuer and Jwt:Audience settings, and reads the
 * claims of the current request's user. GenerateToken copies the user's time zone, date, time and
 * currency formats into claims, so the Extract readers get them without a database call. When a
 * claim is missing, each reader falls back to the same default that GenerateToken uses.
 * ExtractUserSettings is the only reader that goes to the database.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using obnora.Configurations;
using obnora.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace obnora.Utils.TokenClaims;

// Issues the JWTs that the API accepts and reads the signed-in user's claims from the request.
public class JwtToken(IHttpContextAccessor httpContextAccessor, IConfiguration configuration, DatabaseContext dbContext) : IJwtToken
{
    private string? Claim(string type) => httpContextAccessor.HttpContext?.User?.FindFirst(type)?.Value;

    /// <summary>
    /// Without a request, a signed-in user or a parsable id claim, this gives Guid.Empty rather
    /// than throwing.
    /// </summary>
    public Guid ExtractUserId() => Guid.TryParse(Claim(ClaimTypes.NameIdentifier), out var id) ? id : Guid.Empty;
    public string ExtractTimezone() => Claim("Timezone") ?? "America/Los_Angeles";
    public string ExtractDateFormat() => Claim("DateFormat") ?? "dd MMMM, yyyy";
    public string ExtractTimeFormat() => Claim("TimeFormat") ?? "HH:mm:ss";
    public string ExtractCurrency() => Claim("Currency") ?? "USD";

    public string GenerateToken(User user)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Email, user.Email ?? string.Empty),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            new("Timezone", user.Setting?.TimeZone ?? "America/Los_Angeles"),
            new("DateFormat", user.Setting?.DateFormat ?? "dd MMMM, yyyy"),
            new("TimeFormat", user.Setting?.TimeFormat ?? "HH:mm:ss"),
            new("Currency", user.Setting?.Currency ?? "USD")
        };
        // Lifetime comes from Jwt:ExpiryHours, or 24 hours when that setting is absent.
        return Write(claims, TimeSpan.FromHours(configuration.GetValue("Jwt:ExpiryHours", 24)));
    }

    public string GenerateAddUserToken(User user)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Email, user.Email ?? string.Empty)
        };
        // Holds only the id and email claims, so the Extract readers give their defaults for this
        // token; its lifetime is fixed at seven days.
        return Write(claims, TimeSpan.FromDays(7));
    }

    public async Task<User> ExtractUserSettings()
    {
        var userId = ExtractUserId();
        // Gives null when no user matches, for example when the id claim was missing and userId is
        // Guid.Empty.
        return await dbContext.Users.Include(u => u.Setting).FirstOrDefaultAsync(u => u.Id == userId);
    }

    private string Write(IEnumerable<Claim> claims, TimeSpan lifetime)
    {
        // Jwt:Key must be set; its UTF-8 bytes are the signing key.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]!));
        var token = new JwtSecurityToken(configuration["Jwt:Issuer"], configuration["Jwt:Audience"], claims,
            expires: DateTime.UtcNow.Add(lifetime), signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
