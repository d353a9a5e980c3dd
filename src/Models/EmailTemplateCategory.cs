/*
 * A user's named group of e-mail templates, marked ITimezoneAware.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class EmailTemplateCategory : BaseModel, ITimezoneAware
{
    public string Name { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public ICollection<EmailTemplate>? EmailTemplates { get; set; }
}
