/*
 * Join row linking one pipeline to one team.
 */
namespace obnora.Models;

public class PipelineTeam : BaseModel
{
    public Guid PipelineId { get; set; }
    public Guid TeamId { get; set; }
    public Pipeline? Pipeline { get; set; }
    public Team? Team { get; set; }
}
