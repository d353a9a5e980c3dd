/*
 * Records a file reference and description that a user added to an Activity. Both ids are
 * non-nullable, so both links are required.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ActivityAttachment : BaseModel, ITimezoneAware
{
    public string? Attachment { get; set; }
    public string? Description { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public Guid ActivityId { get; set; }
    public Activity? Activity { get; set; }
}
