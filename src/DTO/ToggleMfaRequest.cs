/*
 * One flag saying whether MFA should be on or off.
 */
namespace obnora.DTO
{
    public class ToggleMfaRequest
    {
        public bool IsMfa { get; set; }
    }
}
