/*
 * Defines a named, colored status owned by a user. Activities point to it through
 * ActivityStatusId.
 */
using obnora.Utils.Enums;
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models;

public class ActivityStatus : BaseModel, ITimezoneAware
{
    public string? Name { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// StatusType is given a varchar(100) column type.
    /// </summary>
    [Column(TypeName = "varchar(100)")]
    public ActivityStatusType StatusType { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public ICollection<Activity>? Activities { get; set; }
}
