/*
 * Attaches a key and value pair to an AutoReplyCategory. Unlike ARTemplateCondition, the value
 * here is free text with no foreign key.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class AutoReplyCategoryCondition : BaseModel, ITimezoneAware
{
    public Guid AutoReplyCategoryId { get; set; }
    public AutoReplyCategory? AutoReplyCategory { get; set; }
    public string StatusKey { get; set; } = string.Empty;
    public string StatusValue { get; set; } = string.Empty;
}
