/*
 * Shapes for sale custom fields: a response row, a list wrapper with counts, a store request
 * reused for updates, an empty delete response, and a reorder request. The response type keeps two
 * casings of some names over shared storage. Option lists, encryption flag, phone length and
 * default value travel with each field.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using obnora.Utils.Enums;
using obnora.Utils.Enums.CustomFields;

namespace obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto
{
    // GetAll fills Id, FieldName and IsRequired, GetById the camelCase members; fieldName and isRequired
    // are the same values under the other case, so that the JSON (camelCase) holds each name once.
    public class GetSaleCustomFieldResponseDto
    {
        public Guid Id { get; set; }
        public string? FieldName { get; set; }
        public bool IsRequired { get; set; }

        /// <summary>
        /// A second Guid beside Id; the two are separate values and nothing copies one into the
        /// other.
        /// </summary>
        public Guid customFieldId { get; set; }
        [JsonIgnore]
        public string? fieldName { get => FieldName; set => FieldName = value; }
        public CustomFieldFor fieldFor { get; set; }
        public CustomFieldType? fieldType { get; set; }
        public SubType? subType { get; set; }
        [JsonIgnore]
        public bool isRequired { get => IsRequired; set => IsRequired = value; }
        public string[]? fieldMultiValue { get; set; }
        public bool isEncrypted { get; set; }
        /// <summary>
        /// Nullable, so null means no length was given rather than a length of 0.
        /// </summary>
        public int? phoneCharacterLength { get; set; }
        public string? defaultValue { get; set; }
    }

    /// <summary>
    /// TotalCustomFields and UsedCustomFields are set on their own; nothing keeps them in step with
    /// salesCustomFieldsList.Count.
    /// </summary>
    public class GetSaleCustomFieldResponseDtoMain
    {
        public List<GetSaleCustomFieldResponseDto> salesCustomFieldsList { get; set; } = new();
        public int TotalCustomFields { get; set; }
        public int UsedCustomFields { get; set; }
    }

    public class SaleCustomFieldStoreDto
    {
        /// <summary>
        /// [Required] also rejects the default empty string, since it disallows empty strings
        /// unless told otherwise.
        /// </summary>
        [Required]
        public string fieldName { get; set; } = string.Empty;
        public CustomFieldType? fieldType { get; set; }
        public SubType? subType { get; set; }
        public bool isRequired { get; set; }
        public bool isEncrypted { get; set; }
        public int? phoneCharacterLength { get; set; }
        public string[]? fieldMultiValue { get; set; }
        public string? defaultValue { get; set; }
        public CustomFieldFor fieldFor { get; set; }
    }

    /// <summary>
    /// Carries exactly the store fields; the subclass only gives updates a distinct name.
    /// </summary>
    public class UpdateSaleCustomFieldRequest : SaleCustomFieldStoreDto
    {
    }

    public class DeleteSaleCustomFieldResponse
    {
    }

    /// <summary>
    /// Each list pairs a field id with its new Index, one list for used fields and one for unused.
    /// </summary>
    public class UpdateCustomFieldIndexingDto
    {
        public CustomFieldFor FieldFor { get; set; }
        public List<CustomFieldIndexDto> UsedCustomFields { get; set; } = new();
        public List<CustomFieldIndexDto> UnUsedCustomFields { get; set; } = new();
    }

    public class CustomFieldIndexDto
    {
        public Guid Id { get; set; }
        public int Index { get; set; }
    }
}
