/*
 * Joins one Activity to one Team, with each row pairing the two required ids.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ActivityTeam : BaseModel, ITimezoneAware
{
    public Guid ActivityId { get; set; }
    public Activity? Activity { get; set; }
    public Guid TeamId { get; set; }
    public Team? Team { get; set;}
}
