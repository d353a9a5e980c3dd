/*
 * Joins one Activity to one User, which gives an activity many users through
 * Activity.ActivityUsers.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ActivityUser : BaseModel, ITimezoneAware
{
    public Guid ActivityId { get; set; } 
    public Activity? Activity { get; set; } 
    public Guid UserId { get; set; } 
    public User? User { get; set; } 
}
