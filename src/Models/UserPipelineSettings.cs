/*
 * Per-user pin flag and index for one pipeline.
 */
namespace obnora.Models;

public class UserPipelineSettings : BaseModel
{
    public Guid UserId { get; set; }
    public Guid PipelineId { get; set; }
    public bool IsPin { get; set; }
    public int? Index { get; set; }
}
