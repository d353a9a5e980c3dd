/*
 * Stores the title and body of an auto-reply message for one pipeline. It is grouped under an
 * AutoReplyCategory and owned by a user id.
 */
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations;

namespace obnora.Models;

public class AutoReplyTemplate : BaseModel, ITimezoneAware
{
    /// <summary>
    /// UserId has only the raw id here, with no User navigation property.
    /// </summary>
    public Guid UserId { get; set; }
    public Guid PipelineId { get; set; }
    public Pipeline? Pipeline { get; set; }
    public Guid AutoReplyCategoryId { get; set; }
    public AutoReplyCategory? AutoReplyCategory { get; set; }
    [StringLength(500)]
    public string Title { get; set; } = string.Empty;
    [StringLength(50000)]
    public string Body { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
