/*
 * A text entry about a deal and the user who wrote it, marked ITimezoneAware.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class DealLog : BaseModel, ITimezoneAware
{
    public Guid DealId { get; set; }
    public string? Text { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
}
