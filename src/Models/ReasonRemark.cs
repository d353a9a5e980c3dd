/*
 * Remark text tied optionally to a reason, a deal and the user who wrote it.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ReasonRemark : BaseModel, ITimezoneAware
{
    public string? Remarks { get; set; }
    public Guid? ReasonId { get; set; }
    public Guid? DealId { get; set; }
    public Guid? UserId { get; set; }
    public User? User { get; set; }
}
