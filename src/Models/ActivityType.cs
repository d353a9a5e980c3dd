/*
 * Defines a named activity type owned by a user, together with the activities that use it.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ActivityType : BaseModel, ITimezoneAware
{
    public string? Name { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public ICollection<Activity>? Activities { get; set; }
}
