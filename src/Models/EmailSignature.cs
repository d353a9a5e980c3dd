using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class EmailSignature : BaseModel, ITimezoneAware
{
    public Guid? EmailId { get; set; }
    public Email? Email { get; set; }
    public Guid? CreatedById { get; set; }
    public User? CreatedBy { get; set; }
}
