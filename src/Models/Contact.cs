/*
 * Stores a person's name, email, phone and title, owned by a user and optionally tied to an
 * organization. It links the contact to deals, logs, attachments, activities, custom fields,
 * teams, users and surveys.
 */
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations;

namespace obnora.Models;

public class Contact : BaseModel, ITimezoneAware
{
    /// <summary>
    /// FirstName is nullable in C# but marked Required, so validation rejects a null value.
    /// </summary>
    [Required]
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Title { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// ContactSurveys starts as an empty list, while the other collections stay null until they are
    /// loaded or set.
    /// </summary>
    public List<ContactSurvey> ContactSurveys { get; set; } = new();
    public bool IsDeleted { get; set; }
    public string CountryCode { get; set; } = "US-1";
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public Guid? CreatedById { get; set; }
    public User? CreatedBy { get; set; }
    public Guid? OrganizationId { get; set; }
    public Organization? Organization { get; set; }    
    public ICollection<ContactDeal>? ContactDeals { get; set; }    
    public ICollection<ContactLog>? ContactLogs { get; set; }
    public ICollection<Attachment>? Attachments { get; set; }
    public ICollection<Activity>? Activities { get; set; }
    public ICollection<ContactCustomField>? ContactCustomFields { get; set; }
    public ICollection<Contact>? ContactEmails { get; set; }
    public ICollection<ContactTeam>? ContactTeams { get; set; }
    public ICollection<ContactUser>? ContactUsers { get; set; }
    public ICollection<Deal>? Deals { get; set; }

}
