using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Global.ListDto.ContactDtos
{
    public class AddContactAttachmentDto
    {
        [Required]
        public string? ContactId { get; set; }
        public string? Description { get; set; }
        [Required]
        public IFormFile? File { get; set; }
    }
}

namespace obnora.DTO.Global.ListDto.OrganizationDtos
{
    public class AddOrganizationAttachmentDto
    {
        [Required]
        public string? OrganizationId { get; set; }
        public string? Description { get; set; }
        [Required]
        public IFormFile? File { get; set; }
    }
}
