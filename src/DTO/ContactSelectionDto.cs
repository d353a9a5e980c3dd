/*
 * Request and response shapes for choosing a ticket's contact or organization. Ticket ids arrive
 * as strings when listing and as Guids when setting. The contact dropdown item carries both an
 * email address and a phone number with its country code.
 */
namespace syreren.DTO
{
    public class GetContactListDto
    {
        public string TicketId { get; set; }
        /// <summary>
        /// Null by default, so a contact list request may leave the organization unset.
        /// </summary>
        public string OrganizationId { get; set; } = null;
    }
    public class ContactSetDto
    {
        public Guid TicketId { get; set; }
        public string ContactId { get; set; }
        public string OrganizationId { get; set; }
    }

    public class ContactListDropdownResponse
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string CountryCode { get; set; }
    }


    public class GetOrganizationListDto
    {
        public string TicketId { get; set; }
    }

    public class OrganizationSetDto
    {
        public Guid TicketId { get; set; }
        public string OrganizationId { get; set; }
    }


}
