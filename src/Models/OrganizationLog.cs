/*
 * Text log entry about an organization, recording the user who wrote it.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class OrganizationLog : BaseModel, ITimezoneAware
{
    public Guid OrganizationId { get; set; }
    public string? Text { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
}
