/*
 * Carries an organization edit: a required name, plus optional contact, location, industry, size
 * and expected-user fields, an uploaded logo, and team, user and custom field lists. Unlike the
 * create form, most properties here are nullable, so they can be left out.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Global.ListDto.OrganizationDtos
{
    public class UpdateOrganizationDto
    {
        [Required]
        [DisplayName("organization name")]
        public string organizationName { get; set; }

        [EmailAddress]
        public string email { get; set; }

        [DisplayName("phone number")]
        public string? phoneNumber { get; set; }

        public string? CountryCode { get; set; }

        [DisplayName("address")]
        public string? address { get; set; }

        public string? website { get; set; }

        public string? description { get; set; }

        public string? industry { get; set; }

        /// <summary>
        /// This and expectedUsers are strings, so no numeric range is checked.
        /// </summary>
        public string? numberOfEmployees { get; set; }

        public string? city { get; set; }

        public string? state { get; set; }

        public string? country { get; set; }

        public string? zipCode { get; set; }

        public string? expectedUsers { get; set; }

        /// <summary>
        /// An IFormFile is bound from multipart form data, so this model is posted as a form rather
        /// than as JSON.
        /// </summary>
        public IFormFile? logo { get; set; }

        public IList<Guid>? teamIds { get; set; }

        public IList<Guid>? userIds { get; set; }

        public List<UpdateCustomFields>? customFields { get; set; }

    }

    public class UpdateCustomFields
    {
        public Guid? key { get; set; }

        public string? value { get; set; }
    }
}
