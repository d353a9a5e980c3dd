/*
 * Logout-session setting: a timeout type code and an optional timeout value.
 */
namespace obnora.DTO
{
    public class ConfigureLogoutSessionRequest
    {
        public int TimeoutType { get; set; }
        public int? Timeout { get; set; }
    }
}
