/*
 * Read model for one organization: identity and creator, contact details, raw and preformatted
 * timestamps, its contacts, team and user id lists, custom field values, and pipelines with deal
 * counts.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO
{
    public class GetOrganizationDto
    {
        /// <summary>
        /// Id, UserId and CreatedById are nullable Guids, so a missing value arrives as null rather
        /// than Guid.Empty.
        /// </summary>
        public Guid? Id { get; set; }
        public Guid? UserId { get; set; }
        public Guid? CreatedById { get; set; }
        public string? CreatedByName { get; set; }
        public String? Name { get; set; }
        public string? Email { get; set; }
        public string? Website { get; set; }
        public string? PhoneNo { get; set; }
        public string? CountryCode { get; set; }
        public string? Address { get; set; }
        public string? Description { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
        public List<OrgContact>? Contacts { get; set; }
        /// <summary>
        /// teamIds and userIds stay null unless set; GetContactDto carries the same pair of lists.
        /// </summary>
        public IList<Guid>? teamIds { get; set; }
        public IList<Guid>? userIds { get; set; }
        public List<CustomFieldOrganizationDto>? CustomFields { get; set; }
        public List<PipeLineDto>? pipelines { get; set; }

    }
}
