/*
 * Request and listing shapes for e-mail templates. The request carries the name, subject, body, an
 * EmailAccessType, the category and optional team ids. The listing returns AccessType and the
 * dates as strings, along with category, creator and team details.
 */
using System.ComponentModel.DataAnnotations;
using obnora.Utils.Enums;

namespace obnora.DTO.EmailTemplate
{
    public class AddOrUpdateEmailTemplateDto
    {
        [Required]
        public string Name { get; set; } = string.Empty;
        public string? Subject { get; set; }
        public string? Body { get; set; }
        public EmailAccessType AccessType { get; set; }
        [Required]
        public Guid TemplateCategoryId { get; set; }
        /// <summary>
        /// TeamIds may be null, and the request type does not tie it to any particular AccessType
        /// value.
        /// </summary>
        public List<Guid>? TeamIds { get; set; }
    }

    public class EmailTemplateDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Subject { get; set; }
        public string? Body { get; set; }
        public Guid CategoryId { get; set; }
        public string? Category { get; set; }
        public string? CreatedBy { get; set; }
        public string? AccessType { get; set; }
        public Guid UserId { get; set; }
        public string? User { get; set; }
        public string? CreatedAt { get; set; }
        public string? UpdatedAt { get; set; }
        public List<ETTeamInfo>? Teams { get; set; }
        public int? Index { get; set; }
    }
}
