/*
 * Input for creating a contact. Only the first name is required; the other name, email, phone and
 * title fields are optional. It can also link an organization, carry custom field values, and list
 * team and user Ids to associate.
 */
using obnora.DTO.Global.ListDto.OrganizationDtos;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace obnora.DTO.Global.ListDto.ContactDtos
{
    public class AddContactDto
    {
        public Guid? organizationId { get; set; }

        [Required]
        public string firstName { get; set; }
        public string? lastName { get; set; }

        [DisplayName("email")]
        [EmailAddress]
        public string? email { get; [param: AllowNull] set; }

        [DisplayName("phone number")]
        public string? phone { get; set; }

        public string? countryCode { get; set; }
        public string? title { get; set; }

        //this is the id of the deal that we created during data import
        public string? dealId { get; set; }

        public List<CustomFields>? CustomFields { get; set; }

        /// <summary>
        /// teamIds and userIds are nullable lists, so a request may omit associations entirely.
        /// </summary>
        public IList<Guid>? teamIds { get; set; }
        public IList<Guid>? userIds { get; set; }
    }
    /// <summary>
    /// Pairs an optional field key with a string value. The name differs only in case from
    /// ContactCustomFields in the same namespace, and C# treats them as separate types.
    /// </summary>
    public class contactCustomFields
    {
        public Guid? key { get; set; }
        public string value { get; set; }
    }
}
