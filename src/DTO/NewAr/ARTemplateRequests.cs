/*
 * Request bodies for auto-reply templates. Creating one takes the update fields plus a required
 * PipelineId.
 */
using System.ComponentModel.DataAnnotations;
using obnora.Utils.Enums;

namespace obnora.DTO.NewAr
{
    public class ARTemplateUpdateRequest
    {
        [Required]
        public string Title { get; set; } = string.Empty;
        [Required]
        public string Body { get; set; } = string.Empty;
        /// <summary>
        /// A time-span style text; the default "00:00:00" means no wait.
        /// </summary>
        public string ActionDelay { get; set; } = "00:00:00";
        public TriggerPointEnum TriggerPoint { get; set; } = TriggerPointEnum.TicketMoving;
        // the boards (ticket statuses) whose moves send this reply
        public List<Guid> BoardIds { get; set; } = new();
    }

    public class ARTemplateCreateRequest : ARTemplateUpdateRequest
    {
        /// <summary>
        /// [Required] cannot reject Guid.Empty here, since a non-nullable Guid always has a value.
        /// </summary>
        [Required]
        public Guid PipelineId { get; set; }
    }
}
