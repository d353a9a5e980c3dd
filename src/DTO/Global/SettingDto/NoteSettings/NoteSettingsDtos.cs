/*
 * Shapes of note categories and note templates: requests to add or rename a category and to add or
 * update a template, and the template listing with its category, creator, access type, teams and
 * user.
 */
using System.ComponentModel.DataAnnotations;
using obnora.Utils.Enums;

namespace obnora.DTO.Global.SettingDto.NoteSettings
{
    public class AddOrUpdateNoteCategoryDto
    {
        [Required]
        public string Name { get; set; } = string.Empty;
    }

    public class AddOrUpdateNoteTemplate
    {
        [Required]
        public string name { get; set; } = string.Empty;
        /// <summary>
        /// categoryId is a required string rather than a Guid, so binding accepts any non-blank
        /// text here.
        /// </summary>
        [Required]
        public string categoryId { get; set; } = string.Empty;
        public string? note { get; set; }
        public NoteTemplateAccessType AccessType { get; set; }
        public List<string>? TeamIds { get; set; }
    }

    public class GetNoteTemplatesDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Note { get; set; }
        public Guid? CategoryId { get; set; }
        public string? Category { get; set; }
        public string? CreatedBy { get; set; }
        /// <summary>
        /// AccessType is returned as a string, while the request takes a NoteTemplateAccessType.
        /// </summary>
        public string AccessType { get; set; } = string.Empty;
        public string? CreatedAt { get; set; }
        public string? UpdatedAt { get; set; }
        public List<NTTeamInfo>? Teams { get; set; }
        public NTUserInfo? User { get; set; }
        public int? Index { get; set; }
    }

    public class NTTeamInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class NTUserInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
