/*
 * Request models for adding, creating and updating a product line within a deal. Each requires a
 * price checked by PriceGreaterThanZero. Discount and quantity carry no attributes and are 0 when
 * omitted.
 */
using obnora.Filters;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.ProductDto
{
    public class AddProductInDealDto
    {
        public Guid id { get; set; }
        public Guid pipelineId { get; set; }
        public Guid dealId { get; set; }
        [PriceGreaterThanZero]
        [Required]
        public decimal price { get; set; }
        public decimal Discount { get; set; }
        public int quantity { get; set; }
    }
    public class CreateProductInDealDto
    {
        [Required]
        public Guid pipelineId { get; set; }
        [Required]
        public Guid dealId { get; set; }
        /// <summary>
        /// Display(Name) makes validation messages say "product code" in place of the property
        /// name.
        /// </summary>
        [Display(Name = "product code")]
        [Required]
        public string? productCode { get; set; }
        [Required]
        public string? name { get; set; }
        [PriceGreaterThanZero]
        [Required]
        public decimal price { get; set; }
        public decimal Discount { get; set; }
        public int quantity { get; set; }
    }
    public class UpdateProductInDealDto
    {
        /// <summary>
        /// The update form takes its ids as strings, with dealId optional, where the create form
        /// requires Guids.
        /// </summary>
        [Required]
        public string? productId { get; set; }
        public string? dealId { get; set; }
        [PriceGreaterThanZero]
        [Required]
        public decimal price { get; set; }
        public decimal Discount { get; set; }
        public int quantity { get; set; }
    }

}
