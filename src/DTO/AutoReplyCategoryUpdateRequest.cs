/*
 * Request body for updating an auto-reply category, with the same fields as the create request.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO
{
    public class AutoReplyCategoryUpdateRequest
    {
        public string Title { get; set; }
        public TriggerPointEnum TriggerPoint { get; set; }
        public string ActionDelay { get; set; }
        public ICollection<AutoReplyCategoryConditionRequest>? AutoReplyCategoryConditionRequests { get; set; }
    }
    /// <summary>
    /// Unlike the create-time condition, each condition here carries a Guid Id alongside its status
    /// key and value.
    /// </summary>
    public class AutoReplyCategoryConditionRequest
    {
        public Guid Id { get; set; }
        public string StatusKey { get; set; }
        public string StatusValue { get; set; }
    }
}
