/*
 * Stores a message template with a title and body. It is tied to a pipeline, an owner, a creator
 * and an ARCategory. It also holds a trigger point, a delay, and the conditions attached to it.
 */
using obnora.Utils.Enums;
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models
{
    public class ARTemplate : BaseModel, ITimezoneAware
    {
        public Guid PipelineId { get; set; }
        [StringLength(500)]
        public string Title { get; set; } = string.Empty;
        [StringLength(50000)]
        public string Body { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public Guid UserId { get; set; }
        /// <summary>
        /// UserId and CreatedById both point at User, so each one carries a ForeignKey attribute
        /// naming its own key column.
        /// </summary>
        [ForeignKey("UserId")]
        public User User { get; set; } = null!;
        public Guid CreatedById { get; set; }
        [ForeignKey("CreatedById")]
        public User CreatedBy { get; set; } = null!;
        public Guid ARCategoryId { get; set; }
        public ARCategory ArCategory { get; set; } = null!;
        /// <summary>
        /// The delay is kept as text and defaults to zero in hours:minutes:seconds form.
        /// </summary>
        public string ActionDelay { get; set; } = "00:00:00";
        public TriggerPointEnum TriggerPoint { get; set; } = TriggerPointEnum.TicketMoving;
        public ICollection<ARTemplateCondition>? ArTemplateConditions { get; set; }

    }
}
