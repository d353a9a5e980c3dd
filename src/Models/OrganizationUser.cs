/*
 * Join row linking one organization to one user.
 */
namespace obnora.Models;

public class OrganizationUser : BaseModel
{
    public Guid OrganizationId { get; set; }
    public Organization? Organization { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
}
