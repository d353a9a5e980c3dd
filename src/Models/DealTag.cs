/*
 * Tags a deal; TagId is optional, so TagName alone can name the tag.
 */
namespace obnora.Models;

public class DealTag : BaseModel
{
    public Guid DealId { get; set; }
    public Guid? TagId { get; set; }
    public string? TagName { get; set; }
    public Deal? Deal { get; set; }
    public Tag? Tag { get; set; }
}
