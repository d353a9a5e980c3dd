/*
 * Flat view of one custom field: its name, type and subtype, the required and encrypted flags, its
 * Index position and whether it is used. It also carries an optional array of values, an optional
 * default value and an optional phone length.
 */
namespace obnora.DTO.CommonDto
{
    // A custom field as SaleCustomFieldRepo.unusedCustomField lists it.
    public class CustomFieldDto
    {
        public Guid Id { get; set; }
        public string FieldName { get; set; } = string.Empty;
        public string? FieldType { get; set; }
        public string? SubType { get; set; }
        public bool IsRequired { get; set; }
        public bool IsEncrypted { get; set; }
        public int Index { get; set; }
        public bool IsUsed { get; set; }
        public string[]? FieldMultiValue { get; set; }
        public string? DefaultValue { get; set; }
        public int? PhoneCharacterLength { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
