/*
 * Joins one Contact to one User through two required ids.
 */
namespace obnora.Models;

public class ContactUser : BaseModel
{
    public Guid ContactId { get; set; }
    public Guid UserId { get; set; }
    public Contact? Contact { get; set; }
    public User? User { get; set; }
}
