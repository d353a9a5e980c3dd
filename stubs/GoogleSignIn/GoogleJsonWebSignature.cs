// Stand-in for Google sign-in's token check (not rebuilt here; no outside host is called). Code in
// obnora.Repositories that calls GoogleJsonWebSignature.ValidateAsync gets this class instead of
// Google.Apis.Auth's: the id token is a JWT signed (HS256) with the setting "GoogleSignIn:StandInSigningKey",
// issued by accounts.google.com, carrying the "email" and "name" claims. Anything else is refused.
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using Google.Apis.Auth;
using Microsoft.IdentityModel.Tokens;

namespace obnora.Repositories
{
    public static class GoogleJsonWebSignature
    {
        public static IConfiguration? Configuration { get; set; }

        public class ValidationSettings
        {
            public IEnumerable<string>? Audience { get; set; }
        }

        public static Task<Google.Apis.Auth.GoogleJsonWebSignature.Payload> ValidateAsync(string jwt, ValidationSettings? settings = null)
        {
            var key = Configuration?["GoogleSignIn:StandInSigningKey"]
                ?? throw new InvalidOperationException("GoogleSignIn:StandInSigningKey is not set.");
            try
            {
                var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(jwt, new TokenValidationParameters
                {
                    ValidIssuers = new[] { "accounts.google.com", "https://accounts.google.com" },
                    ValidateAudience = settings?.Audience != null,
                    ValidAudiences = settings?.Audience,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key))
                }, out _);
                return Task.FromResult(new Google.Apis.Auth.GoogleJsonWebSignature.Payload
                {
                    Email = principal.FindFirst("email")?.Value,
                    Name = principal.FindFirst("name")?.Value,
                    Subject = principal.FindFirst("sub")?.Value
                });
            }
            catch (SecurityTokenException ex)
            {
                throw new InvalidJwtException(ex.Message);
            }
        }
    }
}
