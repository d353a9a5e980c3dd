/*
 * Request body for renaming a pipeline board: both Id and Name are required.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.PipelineDto
{
    public class PipelineBoardUpdateDto
    {
        [Required]
        public Guid Id { get; set; }

        [Required]
        public string Name { get; set; }
    }
}
