/*
 * Carries a deal type's name, which model validation requires.
 */
using obnora.Filters;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.PipelineDto.DealType
{
    public class AddOrUpdateDealTypeDto
    {
        [Required]
        public string Name { get; set; }
    }
}
