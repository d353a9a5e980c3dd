/*
 * Shapes of e-mail template categories: a name-only request used both to add and to rename a
 * category, and a listing that nests each category's templates, with their teams, under it. Dates
 * arrive as preformatted strings, AccessType as a raw int, and Templates defaults to an empty
 * list.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.EmailCategory
{
    public class AddOrUpdateEmailCategoryDto
    {
        /// <summary>
        /// Required rejects a name that is null, empty or whitespace only.
        /// </summary>
        [Required]
        public string Name { get; set; } = string.Empty;
    }

    public class GetEmailCategoryDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public Guid UserId { get; set; }
        public string? User { get; set; }
        public string? CreatedAt { get; set; }
        public List<GetEmailCategoryTemplateDto> Templates { get; set; } = new();
    }

    public class GetEmailCategoryTemplateDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Body { get; set; }
        public string? Subject { get; set; }
        public int? AccessType { get; set; }
        public Guid CategoryId { get; set; }
        public string? CreatedAt { get; set; }
        public List<GetEmailTemplateTeamDto>? Teams { get; set; }
        public int? Index { get; set; }
    }

    public class GetEmailTemplateTeamDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }
}
