/*
 * File record with its URL, document type, the users and teams it targets, a completion flag and
 * owner.
 */
using obnora.Utils.Enums;

namespace obnora.Models;

public class PipelineRecord : BaseModel
{
    public string? FileUrl { get; set; }
    public DocTypeEnum FileExtension { get; set; }
    public List<Guid>? UserIds { get; set; }
    public List<Guid>? TeamIds { get; set; }
    public bool IsCompleted { get; set; }
    public Guid UserId { get; set; }
}
