/*
 * A contact with id, name, e-mail and phone, all but the id optional.
 */
namespace obnora.DTO
{
    // A contact of GetOrganizationDto.
    public class OrgContact
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? PhoneNo { get; set; }
    }
}
