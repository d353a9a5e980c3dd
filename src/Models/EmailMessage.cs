/*
 * One message tied to a mail account, with optional links to a deal, contact or organization.
 */
namespace obnora.Models;

public class EmailMessage : BaseModel
{
    /// <summary>
    /// A string kept apart from the row's own key.
    /// </summary>
    public string? MessageId { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public bool IsSent { get; set; }
    public Guid EmailId { get; set; }
    public Email? Email { get; set; }
    public Guid? DealId { get; set; }
    public Guid? ContactId { get; set; }
    public Guid? OrganizationId { get; set; }
}
