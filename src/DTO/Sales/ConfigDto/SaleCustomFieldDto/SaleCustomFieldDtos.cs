using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using obnora.Utils.Enums;
using obnora.Utils.Enums.CustomFields;

namespace obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto
{
    // GetAll fills the PascalCase trio, GetById the camelCase members; the trio keeps its own JSON names
    // so that the two sets do not collide when serialized in camelCase.
    public class GetSaleCustomFieldResponseDto
    {
        [JsonPropertyName("Id")]
        public Guid Id { get; set; }
        [JsonPropertyName("FieldName")]
        public string? FieldName { get; set; }
        [JsonPropertyName("IsRequired")]
        public bool IsRequired { get; set; }

        public Guid customFieldId { get; set; }
        public string? fieldName { get; set; }
        public CustomFieldFor fieldFor { get; set; }
        public CustomFieldType? fieldType { get; set; }
        public SubType? subType { get; set; }
        public bool isRequired { get; set; }
        public string[]? fieldMultiValue { get; set; }
        public bool isEncrypted { get; set; }
        public int? phoneCharacterLength { get; set; }
        public string? defaultValue { get; set; }
    }

    public class GetSaleCustomFieldResponseDtoMain
    {
        public List<GetSaleCustomFieldResponseDto> salesCustomFieldsList { get; set; } = new();
        public int TotalCustomFields { get; set; }
        public int UsedCustomFields { get; set; }
    }

    public class SaleCustomFieldStoreDto
    {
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

    public class UpdateSaleCustomFieldRequest : SaleCustomFieldStoreDto
    {
    }

    public class DeleteSaleCustomFieldResponse
    {
    }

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
