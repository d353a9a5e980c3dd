/*
 * Request body that adds a tag, by name, to a deal; both the deal id and the tag name are
 * required.
 */
using obnora.Filters;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.PipelineDto.DealTag
{
    public class AddDealTagDto
    {
        [Required]
        public Guid DealId { get; set; }
        [Required]
        public string? TagName { get; set; }
    }
}
