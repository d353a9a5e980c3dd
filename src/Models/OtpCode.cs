/*
 * One-time code issued to a user for a target and purpose, with expiry and use flag.
 */
using obnora.Utils.Enums;

namespace obnora.Models;

public class OtpCode : BaseModel
{
    public Guid UserId { get; set; }
    public string Code { get; set; } = string.Empty;
    public OtpTargetType Target { get; set; }
    public OtpType Type { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsUsed { get; set; }

    /// <summary>
    /// Compares against UTC now, so ExpiresAt must be stored in UTC; a time exactly equal still
    /// counts as valid.
    /// </summary>
    public bool IsExpired() => DateTime.UtcNow > ExpiresAt;

    public void MarkAsUsed() => IsUsed = true;
}
