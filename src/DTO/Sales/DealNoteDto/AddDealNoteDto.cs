/*
 * Request bodies for adding and editing a deal note: adding needs a deal id, sent as a required
 * string and checked by ValidGuid, plus the note text.
 */
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.Filters;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.PipelineDto.DealNoteDto
{
    public class AddDealNoteDto
    {
        [Required]
        [ValidGuid]
        public string? DealId { get; set; }
        [Required]
        public string? note { get; set; }
        public bool TakeOwnership { get; set; }
    }
    public class UpdateDealNoteDto
    {
        [Required]
        public string? Note { get; set; }
    }
}
