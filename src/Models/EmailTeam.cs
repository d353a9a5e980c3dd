/*
 * Join row sharing one mail account with one team.
 */
namespace obnora.Models;

public class EmailTeam : BaseModel
{
    public Guid EmailId { get; set; }
    public Guid TeamId { get; set; }
    public Email? Email { get; set; }
    public Team? Team { get; set; }
}
