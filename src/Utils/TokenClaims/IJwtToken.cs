/*
 * Builds JWTs for a User and reads the user id, timezone, date, time and currency formats, and
 * settings from token claims.
 */
using obnora.Models;

namespace obnora.Utils.TokenClaims;

public interface IJwtToken
{
    Guid ExtractUserId();
    string ExtractTimezone();
    string ExtractDateFormat();
    string ExtractTimeFormat();
    string ExtractCurrency();
    string GenerateToken(User user);
    string GenerateAddUserToken(User user);
    Task<User> ExtractUserSettings();
}
