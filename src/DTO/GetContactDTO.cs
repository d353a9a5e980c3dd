/*
 * Read model for one contact: name parts and a combined name, contact details, its organization
 * both as flat org fields and as an OrganizationMiniDto, timestamps raw and preformatted, team and
 * user id lists, custom fields, and pipelines with deal counts.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Global.ListDto.OrganizationDtos;

namespace obnora.DTO
{
    public class GetContactDto
    {
        public Guid Id { get; set; }
        /// <summary>
        /// firstName, lastName and contactName are independent properties; nothing here keeps them
        /// in step.
        /// </summary>
        public String? firstName { get; set; }
        public String? lastName { get; set; }
        public string? contactName { get; set; }
        public string? email { get; set; }
        public string? phoneNo { get; set; }
        public string? countryCode { get; set; }
        public bool isActive { get; set; }
        public string? orgName { get; set; }
        public string? orgPhoneNumber { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// The formatted strings sit beside the raw DateTime values, and nothing here derives one
        /// from the other, so whoever fills this object sets both.
        /// </summary>
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
        public string? address { get; set; }
        public string? orgWebsite { get; set; }
        public string? orgDescription { get; set; }
        public IList<Guid>? teamIds { get; set; }
        public IList<Guid>? userIds { get; set; }
        public OrganizationMiniDto? Organization { get; set; }
        public List<CustomFieldOrganizationDto>? CustomFields { get; set; }
        public List<PipeLineDto>? pipelines { get; set; }

    }
}
