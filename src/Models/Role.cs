/*
 * Named role owned by a user, holding module permissions and the users assigned to it.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class Role : BaseModel, ITimezoneAware
{
    public string Name { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public ICollection<Permission>? Permissions { get; set; }
    public ICollection<User>? Users { get; set; }
}
