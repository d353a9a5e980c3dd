/*
 * Upload form that attaches one file to a product: ProductId, as a string, and File are required,
 * and Description is optional.
 */
using obnora.Filters;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.ProductDto
{
    public class AddProductAttachment
    {
        [Required]
        public string? ProductId { get; set; }
        public string? Description { get; set; }
        [Required]
        public IFormFile? File { get; set; }
    }
}
