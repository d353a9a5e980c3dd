/*
 * Attaches one condition to an ARTemplate. StatusKey names the check and StatusValue holds the id
 * of a Board.
 */
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models
{
    public class ARTemplateCondition : BaseModel, ITimezoneAware
    {
        public Guid ARTemplateId { get; set; }
        public ARTemplate ArTemplate { get; set; } = null!;
        public string StatusKey { get; set; } = string.Empty;
        public Guid StatusValue { get; set; }
        /// <summary>
        /// This ForeignKey makes StatusValue the key column for the Board link.
        /// </summary>
        [ForeignKey("StatusValue")]
        public Board Board { get; set; } = null!;
    }
}
