/*
 * Describes one stored file with its name, path, size, description and extension. It links the
 * file to a user, deal, contact, organization, activity or product.
 */
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models;

public class Attachment : BaseModel, ITimezoneAware
{
    /// <summary>
    /// Every owner key is nullable, so a row may link to any mix of these owners. Nothing here
    /// requires exactly one.
    /// </summary>
    public Guid? UserId { get; set; }
    public Guid? DealId { get; set; }
    public Guid? ContactId { get; set; }
    public Guid? OrganizationId { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? ProductId { get; set; }
    public string? FileName { get; set; }
    public string? FilePath { get; set; }
    public long FileSize { get; set; }
    public string? Description { get; set; }
    public string? Extension { get; set; }
    public User? User { get; set; }
    public Deal? Deal { get; set; }
    public Contact? Contact { get; set; }
    public Organization? Organization { get; set; }
    public Activity? Activity { get; set; }
    public Product? Product { get; set; }
}
