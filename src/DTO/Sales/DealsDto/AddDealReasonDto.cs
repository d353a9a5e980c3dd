/*
 * Request body for recording a reason on a deal: DealId and Remarks are required, ReasonId and
 * ReasonRemarkId are optional, and FromId and ToId are Guid.Empty when absent.
 */
using obnora.Filters;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.PipelineDto.DealReasonDto
{
    public class AddDealReasonDto
    {
        [Required]
        public Guid DealId { get; set; }

        public Guid? ReasonId { get; set; }

        [Required]
        public string? Remarks { get; set; }

        public Guid? ReasonRemarkId { get; set; }
        public Guid FromId { get; set; }
        public Guid ToId { get; set; }
        public Boolean SendAutoRpely { get; set; }
    }
}
