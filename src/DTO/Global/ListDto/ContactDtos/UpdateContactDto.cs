/*
 * Input for editing an existing contact. It has the same fields as AddContactDto plus the
 * contact's own Id, and adds display names for the first name, last name, email and phone fields.
 */
using obnora.DTO.Global.ListDto.OrganizationDtos;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace obnora.DTO.Global.ListDto.ContactDtos
{
    public class UpdateContactDto
    {
        /// <summary>
        /// A plain Guid, so an omitted Id arrives as Guid.Empty rather than null.
        /// </summary>
        public Guid Id { get; set; }
        public Guid? organizationId { get; set; }

        [Required]
        [DisplayName("first name")]
        public string firstName { get; set; }

        [DisplayName("last name")]
        public string? lastName { get; set; }

        [EmailAddress]
        [DisplayName("email")]
        public string? email { get; [param: AllowNull] set; }

        [DisplayName("phone number")]
        public string? phone { get; set; }

        public string? countryCode { get; set; }
        public string? title { get; set; }

        public List<CustomFields>? CustomFields { get; set; }

        public IList<Guid>? teamIds { get; set; }
        public IList<Guid>? userIds { get; set; }
    }

    /// <summary>
    /// Same shape as contactCustomFields in AddContactDto.cs; the two class names differ only in
    /// case.
    /// </summary>
    public class ContactCustomFields
    {
        public Guid? key { get; set; }
        public string value { get; set; }
    }
}
