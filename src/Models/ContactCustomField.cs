/*
 * Holds one custom field value for a contact or an organization. It has nullable keys to the owner
 * and to the CustomFieldContact definition.
 */
namespace obnora.Models;

public class ContactCustomField : BaseModel
{
    public Guid? OrganizationId { get; set; }
    public Guid? ContactId { get; set; }
    public Guid? CustomFieldContactId { get; set; }
    public string? FieldValue { get; set; }
    public CustomFieldContact? CustomFieldContact { get; set; }
    public Contact? Contact { get; set; }
    public Organization? Organization { get; set; }
}
