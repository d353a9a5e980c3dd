/*
 * Logs one action with its type, category, description and source IP address. It also records the
 * target entity type and id and the acting user.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class AuditLog : BaseModel, ITimezoneAware
{
    public string? ActionType { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
    public string? IpAddress { get; set; }
    /// <summary>
    /// This CreatedAt hides the inherited BaseModel.CreatedAt. Code that treats an AuditLog as a
    /// BaseModel reads the base property, which is a separate value.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    public Guid? UserId { get; set; }
    public User? User { get; set; }
}
