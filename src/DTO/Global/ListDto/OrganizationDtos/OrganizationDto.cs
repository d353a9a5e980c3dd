/*
 * Carries the input for creating an organization: a required name, contact details, the team and
 * user IDs to link, and optional custom field entries. The attributes drive model validation, and
 * DisplayName supplies the label shown in validation messages.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Global.ListDto.OrganizationDtos
{
    public class OrganizationDto
    {
        [Required]
        [DisplayName("organization name")]
        public string organizationName { get; set; }

        /// <summary>
        /// EmailAddress passes a null value, so the format is checked only when an email is
        /// supplied.
        /// </summary>
        [EmailAddress]
        public string email { get; set; }

        [DisplayName("phone number")]
        public string PhoneNumber { get; set; }

        public string CountryCode { get; set; }

        [DisplayName("address")]
        public string address { get; set; }

        public string website { get; set; }

        public string description { get; set; }

        public IList<Guid> teamIds { get; set; }

        public IList<Guid> userIds { get; set; }

        public List<CustomFields>? CustomFields { get; set; }

    }

    /// <summary>
    /// Both key and value are nullable, so an entry may arrive with either part missing.
    /// </summary>
    public class CustomFields
    {
        public Guid? key { get; set; }

        public string? value { get; set; }
    }
}
