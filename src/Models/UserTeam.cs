namespace obnora.Models;

public class UserTeam : BaseModel
{
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public Guid TeamId { get; set; }
    public Team? Team { get; set; }
}
