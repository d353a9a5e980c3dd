/*
 * Named team owned by a user, with an optional creator, member links through UserTeam and a direct
 * user collection.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class Team : BaseModel, ITimezoneAware
{
    public string Name { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public Guid? CreatedById { get; set; }
    public User? CreatedBy { get; set; }
    public ICollection<UserTeam>? UserTeams { get; set; }
    public ICollection<User>? TeamUsers { get; set; }
}
