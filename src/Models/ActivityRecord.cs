/*
 * Carries activity data as plain ids and lists, with no navigation properties. Unlike the other
 * activity models, it does not implement ITimezoneAware.
 */
using obnora.Utils.Enums;

namespace obnora.Models;

public class ActivityRecord : BaseModel
{
    public Guid? PipelineId { get; set; }
    public Guid? DealId { get; set; }
    public Guid ParentId { get; set; } 
    public Guid ActivityTypeId { get; set; }
    public Guid? ActivityStatusId { get; set; }
    public string? FileUrl { get; set; }
    public DocTypeEnum FileExtension { get; set; }
    /// <summary>
    /// UserIds and TeamIds are not initialized, so they stay null unless set.
    /// </summary>
    public List<Guid>? UserIds { get; set; }
    public List<Guid>? TeamIds { get; set; }
    public bool IsCompleted { get; set; }
    public Guid UserId { get; set; }

}
