/*
 * A minimal pipeline view holding only its Id and Name.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.ProductDto
{
    public class ViewPipelineDTO
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }
}
