/*
 * Attaches a required note text to the contact named by ContactId.
 */
namespace obnora.DTO.Global.ListDto.ContactDtos
{
    using System.ComponentModel.DataAnnotations;
    public class AddContactNoteDto
    {
        [Required]
        public Guid ContactId { get; set; }

        [Required]
        public string note { get; set; }
    }
}
