/*
 * Request body for creating an auto-reply category: a title, a trigger point, an action delay kept
 * as text, and an optional list of status key/value conditions that carry no ids yet.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO
{
    public class AutoReplyCategoryCreateRequest
    {
        public string Title { get; set; }
        public TriggerPointEnum TriggerPoint { get; set; }
        public string ActionDelay { get; set; }
        /// <summary>
        /// Nullable, so a request may arrive with no condition list at all.
        /// </summary>
        public ICollection<AutoReplyCategoryCreateConditionRequest>? AutoReplyCategoryConditionRequests { get; set; }
    }
    public class AutoReplyCategoryCreateConditionRequest
    {
        public string StatusKey { get; set; }
        public string StatusValue { get; set; }
    }
}
