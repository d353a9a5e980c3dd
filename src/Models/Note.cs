/*
 * A user's note text, optionally linked to a deal, contact, organization or activity; each link is
 * nullable.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class Note : BaseModel, ITimezoneAware
{
    public string? Notes { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public Guid? DealId { get; set; }
    public Guid? ContactId { get; set; }
    public Guid? OrganizationId { get; set; }
    public Guid? ActivityId { get; set; }
}
