/*
 * Pipeline with a required name, an order index, a deletion flag and an owning user; pipelines
 * nest through ParentId, and may carry a linked mail account, boards, team and user links and
 * per-user settings.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models;

public class Pipeline : BaseModel
{
    [Required]
    public string? Name { get; set; }
    public int Index { get; set; }
    public bool IsDeleted { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public Guid? ParentId { get; set; }
    /// <summary>
    /// Children are the pipelines whose ParentId is this one's Id.
    /// </summary>
    [ForeignKey("ParentId")]
    public ICollection<Pipeline>? Children { get; set; }
    public Guid? LinkedAccountId { get; set; }
    public string? LinkedEmailAddress { get; set; }
    public string? LinkedProvider { get; set; }
    public ICollection<Board>? Boards { get; set; }
    public ICollection<PipelineTeam>? PipelineTeams { get; set; }
    public ICollection<PipelineUser>? PipelineUsers { get; set; }
    public ICollection<UserPipelineSettings>? UserPipelineSettings { get; set; }
}
