/*
 * Stores one checklist item with a checked flag. It is optionally tied to an Activity, since
 * ActivityId is nullable.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ActivityTask : BaseModel, ITimezoneAware
{
    public string? Name { get; set; }
    public bool IsChecked { get; set; }
    public Guid? ActivityId { get; set; }
    public Activity? Activity { get; set; }
}
