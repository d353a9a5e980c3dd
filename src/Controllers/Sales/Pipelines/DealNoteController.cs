/*
 * Thin authenticated HTTP layer over the deal note service. Each action forwards its route, body
 * and query values unchanged and replies with the returned result object, whose StatusCode becomes
 * the HTTP status. No checks or mapping happen here, so validation and not-found handling sit in
 * the service.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealNoteDto;
using obnora.Services.Sales.Pipelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Pipelines
{
    [Route("api/deal/note")]
    [ApiController]
    [Authorize] // Require JWT authentication to access these endpoints


    public class DealNoteController : ControllerBase
    {
        private readonly IDealNoteService _noteService;
        public DealNoteController(IDealNoteService _dealNoteService)
        {

            _noteService = _dealNoteService;

        }


        [HttpPost]
        public async Task<object> AddNote([FromBody] AddDealNoteDto dto)
        {
            var result = await _noteService.AddNote(dto);
            return StatusCode(result.StatusCode, result);

        }

        /// <summary>
        /// PUT and DELETE share the {Id} template with GET {dealId}, so the HTTP verb alone decides
        /// which action runs.
        /// </summary>
        [HttpPut("{Id}")]
        public async Task<object> EditNote([FromRoute] Guid Id, [FromBody] UpdateDealNoteDto dto)
        {
            var result = await _noteService.EditNote(Id, dto);
            return StatusCode(result.StatusCode, result);

        }

        /// <summary>
        /// search and sortBy carry no attribute, but they are simple types that are not in the
        /// route, so they are bound from the query string; either may be absent.
        /// </summary>
        [HttpGet("{dealId}")]
        public async Task<object> GetNotes([FromRoute] Guid dealId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var result = await _noteService.GetNotes(dealId, paginationFilter, search, sortBy);
            return StatusCode(result.StatusCode, result);

        }


        [HttpDelete("{Id}")]
        public async Task<object> DeleteNote([FromRoute] Guid Id)
        {
            var result = await _noteService.DeleteNote(Id);
            return StatusCode(result.StatusCode, result);

        }
    }
}
