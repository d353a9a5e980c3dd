/*
 * Read shape for a contact listed under an organization. It holds the contact's details, creation
 * and update times, and a small nested organization reference with just an Id and name.
 */
namespace obnora.DTO.Global.ListDto.OrganizationDtos
{
    public class ViewOrganizationContactsDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Contact is its own string field, separate from the first and last name fields below.
        /// </summary>
        public string? Contact { get; set; }
        public DateTime CreatedAt { get; set; }

        public string? FirstName { get; set; }  // Contact's first name
        public string? LastName { get; set; }   // Contact's last name
        public string? Email { get; set; }      // Contact's email
        public string? Title { get; set; }      // Contact's title
        public bool? IsActive { get; set; }      // Contact's active status
        public string? Phone { get; set; }      // Contact's phone number
        public string? Address { get; set; }    // Contact's address

        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Unlike the other view types, FormattedUpdatedAt and FormattedCreatedAt are DateTime
        /// values here, not strings.
        /// </summary>
        public DateTime FormattedUpdatedAt { get; set; }

        public DateTime FormattedCreatedAt { get; set; }

        /// <summary>
        /// Nullable, so a listed contact may come without an organization reference.
        /// </summary>
        public ContactOrganizationDetail? Organization { get; set; }

    }

    public class ContactOrganizationDetail
    {
        public Guid Id { get; set; }

        public string? Name { get; set; }
    }
}
