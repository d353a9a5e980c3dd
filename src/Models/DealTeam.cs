/*
 * Join row linking one deal to one team.
 */
namespace obnora.Models;

public class DealTeam : BaseModel
{
    public Guid DealId { get; set; }
    public Guid TeamId { get; set; }
    public Deal? Deal { get; set; }
    public Team? Team { get; set; }
}
