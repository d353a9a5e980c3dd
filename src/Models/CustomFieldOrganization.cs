/*
 * Defines a custom field with its name, type, subtype, and required and encrypted flags. It also
 * holds allowed values, a default, a position, a used flag, and the organization values that use
 * it.
 */
using obnora.Utils.Enums.CustomFields;
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class CustomFieldOrganization : BaseModel
{
    public Guid? UserId { get; set; }  
    public string FieldName { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    public CustomFieldType? CustomFieldType { get; set; }
    public SubType? SubType { get; set; }
    public int? PhoneCharacterLength { get; set; } = 0;
    public bool IsEncrypted { get; set; }
    public string[]? FieldMultiValue { get; set; }
    public string? DefaultValue { get; set; }
    public bool IsUsed { get; set; }
    public int Index { get; set; }
    public ICollection<OrganizationCustomField>? OrganizationCustomFields { get; set; }
    public User? User { get; set; }
    /// <summary>
    /// This type is written with its full namespace because only obnora.Utils.Enums.CustomFields is
    /// imported.
    /// </summary>
    public obnora.Utils.Enums.CustomFieldFor FieldFor { get; set; }
    public bool UpdatedStatus { get; set; }
}
