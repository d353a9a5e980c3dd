/*
 * One-time code sent over a channel to an email or phone number, with a use flag, attempt count,
 * expiry and purpose.
 */
using obnora.Utils.Enums;

namespace obnora.Models;

public class OTP : BaseModel
{
    public OTPChannels Channel { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsUsed { get; set; }
    public int Attempts { get; set; }
    public DateTime ExpiryTime { get; set; }
    public OTPFor OTPFor { get; set; }
}
