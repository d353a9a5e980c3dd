/*
 * View shapes for contacts, plus one upload request. ViewAttachmentsDto, ViewContactNotesDto and
 * ViewContactLogs each pair raw CreatedAt and UpdatedAt values with preformatted strings of both.
 * ViewContactListDto reuses OrganizationMiniDto for both the contact's organization and its owner,
 * and uses CustomFieldOrganizationDto for its custom fields.
 */
using obnora.DTO.Global.ListDto.OrganizationDtos;

namespace obnora.DTO.Global.ListDto.ContactDtos
{
    // POST api/contacts/add-attachment (form)
    public class AddContactAttachmentDto
    {
        public Guid ContactId { get; set; }
        /// <summary>
        /// The null! initializer leaves File unset until model binding fills it from the form's
        /// file part.
        /// </summary>
        public IFormFile File { get; set; } = null!;
        public string? Description { get; set; }
    }

    // One attachment of a contact or an organization; FilePath is a signed download link.
    public class ViewAttachmentsDto
    {
        public Guid Id { get; set; }
        public string? UserName { get; set; }
        public string? FileName { get; set; }
        public string? FilePath { get; set; }
        public long FileSize { get; set; }
        public string? FileExtension { get; set; }
        public string? Description { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
    }

    // One note of a contact or an organization.
    public class ViewContactNotesDto
    {
        public Guid Id { get; set; }
        public string? UserName { get; set; }
        public string? Note { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
    }

    // One log line of a contact or an organization.
    public class ViewContactLogs
    {
        public Guid Id { get; set; }
        public string? UserName { get; set; }
        public string? Text { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
    }

    // A row of the contact lists (GET api/contacts, GET api/organizations/get-contacts/{id}).
    public class ViewContactListDto
    {
        public Guid Id { get; set; }
        /// <summary>
        /// firstName defaults to empty and is the only non-null name part; lastName, email, phone
        /// and title may be null.
        /// </summary>
        public string firstName { get; set; } = string.Empty;
        public string? lastName { get; set; }
        public string? email { get; set; }
        public string? phone { get; set; }
        public string? title { get; set; }
        /// <summary>
        /// isActive is a plain bool, so every row has a value, and it is false when unset.
        /// </summary>
        public bool isActive { get; set; }
        public DateTime createdAt { get; set; }
        public DateTime updatedAt { get; set; }
        public string? FormatedCreatedAt { get; set; }
        public string? FormatedUpdatedAt { get; set; }
        public OrganizationMiniDto? Organization { get; set; }
        public OrganizationMiniDto? Owner { get; set; }
        /// <summary>
        /// teamIds and userIds are bare id lists, and either one may be null.
        /// </summary>
        public List<Guid>? teamIds { get; set; }
        public List<Guid>? userIds { get; set; }
        public List<CustomFieldOrganizationDto>? CustomFields { get; set; }
    }
}
