/*
 * Organization details entered by a user: name, phone and address fields, an optional creator, and
 * a flag for whether it is an organization.
 */
namespace obnora.Models;

public class UserOrganization : BaseModel
{
    public Guid UserId { get; set; }
    public Guid? CreatedById { get; set; }
    public string? Name { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Country { get; set; }
    public string? State { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }
    public string? Address { get; set; }
    public bool IsOrganization { get; set; }
}
