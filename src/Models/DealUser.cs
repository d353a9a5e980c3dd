/*
 * Join row linking one deal to one user.
 */
namespace obnora.Models;

public class DealUser : BaseModel
{
    public Guid DealId { get; set; }
    public Guid UserId { get; set; }
    public Deal? Deal { get; set; }
    public User? User { get; set; }
}
