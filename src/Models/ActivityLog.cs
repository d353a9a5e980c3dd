/*
 * Keeps one text entry in an activity's history, along with the required ids of the activity and
 * the user.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ActivityLog : BaseModel, ITimezoneAware
{
    public Guid ActivityId { get; set; }
    public Activity? Activity { get; set; }
    public string? Text { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
}
