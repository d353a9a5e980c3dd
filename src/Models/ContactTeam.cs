/*
 * Joins one Contact to one Team through two required ids.
 */
namespace obnora.Models;

public class ContactTeam : BaseModel
{
    public Guid ContactId { get; set; }
    public Guid TeamId { get; set; }
    public Contact? Contact { get; set; }
    public Team? Team { get; set; }
}
