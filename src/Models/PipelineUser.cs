/*
 * Join row linking one pipeline to one user.
 */
namespace obnora.Models;

public class PipelineUser : BaseModel
{
    public Guid PipelineId { get; set; }
    public Guid UserId { get; set; }
    public Pipeline? Pipeline { get; set; }
    public User? User { get; set; }
}
