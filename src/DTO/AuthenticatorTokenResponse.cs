/*
 * Reports whether two-factor sign-in is on for an id, with an optional authenticator key.
 */
namespace obnora.DTO
{
    public class AuthenticatorTokenResponse
    {
        public Guid Id { get; set; }
        public bool IsTwoFactorEnabled { get; set; }

        public string? AuthenticatorKey { get; set; }
    }
}
