/*
 * Organization-side shapes: the form that uploads an attachment for an organization, a minimal
 * id-and-name pair, and the list row. The list row flattens the organization's profile, creator,
 * contacts, dates, team and user ids, and custom fields.
 */
namespace obnora.DTO.Global.ListDto.OrganizationDtos
{
    // POST api/organizations/add-attachment (form)
    public class AddOrganizationAttachmentDto
    {
        public Guid OrganizationId { get; set; }
        /// <summary>
        /// As with the contact upload, null! leaves File unset until model binding fills it.
        /// </summary>
        public IFormFile File { get; set; } = null!;
        public string? Description { get; set; }
    }

    // Id and name of a related record (a contact's organization or owner).
    public class OrganizationMiniDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }

    // A row of GET api/organizations.
    public class ViewOrganizationListDto
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        /// <summary>
        /// CreatedById and CreatedByName are nullable and separate from the non-nullable UserId.
        /// </summary>
        public Guid? CreatedById { get; set; }
        public string? CreatedByName { get; set; }
        public string OrganizationName { get; set; } = string.Empty;
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public string? CountryCode { get; set; }
        public string? Website { get; set; }
        public string? Description { get; set; }
        public string? Industry { get; set; }
        public string? NumberOfEmployees { get; set; }
        public string? Address { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? Country { get; set; }
        public string? ZipCode { get; set; }
        public string? ExpectedUsers { get; set; }
        /// <summary>
        /// Logo is a string here, unlike the uploaded file in RegisterDto.
        /// </summary>
        public string? Logo { get; set; }
        /// <summary>
        /// Contacts is a list of possibly null strings, not contact objects, and the list itself
        /// may also be null.
        /// </summary>
        public List<string?>? Contacts { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormatedCreatedAt { get; set; }
        public string? FormatedUpdatedAt { get; set; }
        public List<Guid>? teamIds { get; set; }
        public List<Guid>? userIds { get; set; }
        public List<CustomFieldOrganizationDto>? CustomFields { get; set; }
    }
}
