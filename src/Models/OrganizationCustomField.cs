/*
 * Value of one custom field for one organization; both links are optional and the value is kept as
 * text.
 */
namespace obnora.Models;

public class OrganizationCustomField : BaseModel
{
    public Guid? OrganizationId { get; set; }
    public Organization? Organization { get; set; }
    public Guid? CustomFieldOrganizationId { get; set; }
    public CustomFieldOrganization? CustomFieldOrganization { get; set; }
    public string? FieldValue { get; set; }
}
