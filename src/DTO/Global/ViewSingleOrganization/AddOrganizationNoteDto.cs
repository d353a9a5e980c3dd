/*
 * Adds a note to one organization; Required rejects an empty note string.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Global.ListDto.OrganizationDtos
{
    public class AddOrganizationNoteDto
    {
        [Required]
        public Guid OrganizationId { get; set; }

        [Required]
        public string note { get; set; }
    }
}
