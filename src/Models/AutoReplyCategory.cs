/*
 * Defines an auto-reply rule owned by a user id. It sets a trigger point, an action delay held as
 * text, and an active flag that starts true. It also holds the conditions and templates that
 * belong to it.
 */
using obnora.Utils.Enums;
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class AutoReplyCategory : BaseModel, ITimezoneAware
{
    public string? Title { get; set; }
    public Guid UserId { get; set; }
    public TriggerPointEnum TriggerPoint { get; set; } = TriggerPointEnum.TicketMoving;
    public bool IsActive { get; set; } = true;
    public string ActionDelay { get; set; } = "00:00";
    public ICollection<AutoReplyCategoryCondition>? AutoReplyCategoryConditions { get; set; }
    public ICollection<AutoReplyTemplate>? AutoReplyTemplates { get; set; }
}
