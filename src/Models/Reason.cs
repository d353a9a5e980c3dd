using obnora.Utils.Enums;
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class Reason : BaseModel, ITimezoneAware
{
    public string Title { get; set; } = string.Empty;
    public ReasonType ReasonType { get; set; }
    public Guid UserId { get; set; }
    public Guid? CreatedById { get; set; }
    public User? CreatedBy { get; set; }
    public ICollection<DealReason>? DealReasons { get; set; }
    public ICollection<ReasonRemark>? ReasonRemarks { get; set; }
}
