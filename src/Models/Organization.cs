/*
 * Organization record: a required name, contact and address fields, company size figures, a logo
 * reference and a deletion flag, owned through UserId with an optional creator, and linked to
 * contacts, users, teams and custom-field values through collections.
 */
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations;

namespace obnora.Models;

public class Organization : BaseModel, ITimezoneAware
{
    /// <summary>
    /// Required marks Name as mandatory for data-annotation validation, beyond its empty default.
    /// </summary>
    [Required]
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public string? CountryCode { get; set; }
    public string? Website { get; set; }
    public string? Description { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? Country { get; set; }
    public string? ZipCode { get; set; }
    public string? Industry { get; set; }
    /// <summary>
    /// Employee count and expected users are kept as free text, not numbers.
    /// </summary>
    public string? NumberOfEmployees { get; set; }
    public string? ExpectedUsers { get; set; }
    public string? Logo { get; set; }
    public bool IsDeleted { get; set; }
    public Guid UserId { get; set; }
    public Guid? CreatedById { get; set; }
    public User? CreatedBy { get; set; }
    public ICollection<Contact>? Contacts { get; set; }
    public ICollection<OrganizationUser>? OrganizationUsers { get; set; }
    public ICollection<OrganizationTeam>? OrganizationTeams { get; set; }
    public ICollection<OrganizationCustomField>? OrganizationCustomFields { get; set; }
}
