/*
 * Product input for create and update, with identical fields, and a flat view that adds creator,
 * image and formatted creation time.
 */
using System.ComponentModel.DataAnnotations;
using obnora.Utils.Enums;

namespace obnora.DTO.Sales.ProductDto
{
    public class ProductCreateRequestDto
    {
        [Required]
        public string Name { get; set; } = string.Empty;
        public string? Code { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Price and UnitPrice are separate optional values; nothing here relates one to the other.
        /// </summary>
        public double? Price { get; set; }
        public int? Stock { get; set; }
        public double? UnitPrice { get; set; }
        public string? EstimateId { get; set; }
        /// <summary>
        /// Defaults to Active, so a request that omits the status creates an active product.
        /// </summary>
        public ProductStatus Status { get; set; } = ProductStatus.Active;
        /// <summary>
        /// Custom values reuse the organization custom-field shape.
        /// </summary>
        public List<CustomFieldOrganizationDto>? CustomFields { get; set; }
    }

    public class ProductUpdateRequestDto : ProductCreateRequestDto { }

    public class ViewProductDTO
    {
        public Guid Id { get; set; }
        public Guid? CreatedById { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Display text kept beside the raw CreatedAt.
        /// </summary>
        public string? FormattedCreatedAt { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Image { get; set; }
        public double? Price { get; set; }
        public int? Stock { get; set; }
        public double? UnitPrice { get; set; }
        public string? EstimateId { get; set; }
        /// <summary>
        /// Text here, while requests use the ProductStatus enum, so mapping turns the enum into a
        /// string.
        /// </summary>
        public string? Status { get; set; }
        public string? CreatedBy { get; set; }
    }
}
