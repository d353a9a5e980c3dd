/*
 * Keeps one text entry in a contact's history, together with a required user id.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ContactLog : BaseModel, ITimezoneAware
{
    public Guid ContactId { get; set; }
    public Contact? Contact { get; set; }
    public string? Text { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
}
