/*
 * Reason with a title and type, owned by a user with an optional creator, and linked to deals and
 * to remarks.
 */
using obnora.Utils.Enums;

namespace obnora.Models;

public class Reason : BaseModel
{
    public string Title { get; set; } = string.Empty;
    public ReasonType ReasonType { get; set; }
    public Guid UserId { get; set; }
    public Guid? CreatedById { get; set; }
    public User? CreatedBy { get; set; }
    public ICollection<DealReason>? DealReasons { get; set; }
    public ICollection<ReasonRemark>? ReasonRemarks { get; set; }
}
