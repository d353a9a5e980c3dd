/*
 * Request to update a ticket's contact phone, closing date, priority and owners; only BoardId is
 * marked [Required], and every other field is optional.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO
{
    public class UpdateTicketContactDto
    {
        public string? PhoneNumber { get; set; }
        public string? CountryCode { get; set; }
        /// <summary>
        /// A non-nullable Guid is never null, so [Required] lets Guid.Empty through.
        /// </summary>
        [Required]
        public Guid BoardId { get; set; }
        public DateTime? ClosingDate { get; set; }

        public TicketPriorityStatusEnum? Priority { get; set; }
        public List<Guid>? TicketOwners { get; set;}
        public string? OwnerType { get; set; }
    }
}
