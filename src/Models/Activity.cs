/*
 * Holds one activity with its date, optional due time, name and description. It links to its
 * owner, creator, deal and status, and to assigned users through ActivityUser rows.
 */
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models;

public class Activity : BaseModel, ITimezoneAware
{
    /// <summary>
    /// Date is set to the UTC time when the object is constructed, not when it is saved.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.UtcNow;
    public string? DueTime { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool IsDeleted { get; set; }
    [ForeignKey("User")]
    public Guid? UserId { get; set; }
    public User? User { get; set; }
    public Guid? CreatedById { get; set; }
    public User? CreatedBy { get; set; }
    public Guid? DealId { get; set; }
    public Deal? Deal { get; set; }
    public Guid? ActivityStatusId { get; set; }
    public ActivityStatus? ActivityStatus { get; set; }
    public ICollection<ActivityUser>? ActivityUsers { get; set; }
}
