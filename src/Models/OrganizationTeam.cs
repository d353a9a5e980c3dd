/*
 * Join row linking one organization to one team.
 */
namespace obnora.Models;

public class OrganizationTeam : BaseModel
{
    public Guid OrganizationId { get; set; }
    public Organization? Organization { get; set; }
    public Guid TeamId { get; set; }
    public Team? Team { get; set; }
}
