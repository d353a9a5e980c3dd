/*
 * Text log entry about a product with the writing user's id.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ProductLog : BaseModel, ITimezoneAware
{
    public Guid ProductId { get; set; }
    public string? Text { get; set; }
    public Guid UserId { get; set; }
}
