/*
 * Carries one custom field as attached to an organization: its definition (name, type, subtype,
 * required, encrypted, default, phone length) and its value, held as a single string, a string
 * array or a string-to-string dictionary.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO
{
    public class CustomFieldOrganizationDto
    {
        public Guid? fieldId { get; set; }
        public Guid? id { get; set; }
        public string? FieldValue { get; set; }
        public bool IsRequired { get; set; }
        public string? CustomFieldType { get; set; }
        public string? SubType { get; set; }
        public string FieldName { get; set; } = string.Empty;
        public Dictionary<string, string>? CustomFieldOrganizationPairs { get; set; } // DealRepo.GetById: field name to value
        public bool IsEncrypted { get; set; }
        public string[]? FieldMultiValue { get; set; }
        public string? DefaultValue { get; set; }
        /// <summary>
        /// Nullable yet initialised to 0, so it is null only when something sets it to null.
        /// </summary>
        public int? PhoneCharacterLength { get; set; } = 0;
    }
}
