/*
 * Stores a free-text note on an Activity. Both ids are non-nullable, so every note needs an
 * activity and a user.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ActivityNote : BaseModel, ITimezoneAware
{
    public string? Note { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public Guid ActivityId { get; set; }
    public Activity? Activity { get; set; }
}
