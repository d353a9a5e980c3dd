/*
 * Links a deal to the reason chosen for it and, optionally, one of that reason's remarks.
 */
namespace obnora.Models;

public class DealReason : BaseModel
{
    public Guid DealId { get; set; }
    public Guid ReasonId { get; set; }
    public Reason? Reason { get; set; }
    public Guid? ReasonRemarkId { get; set; }
    public ReasonRemark? ReasonRemark { get; set; }
}
