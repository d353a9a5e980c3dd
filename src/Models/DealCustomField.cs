/*
 * Holds one custom field value for a deal, linked to its CustomFieldTicket definition through
 * CustomFieldDealId.
 */
namespace obnora.Models;

public class DealCustomField : BaseModel
{
    public string? FieldValue { get; set; }
    public Guid? DealId { get; set; }
    public Guid? CustomFieldDealId { get; set; }
    public CustomFieldTicket? CustomFieldDeal { get; set; }
    public Deal? Deal { get; set; }

}
