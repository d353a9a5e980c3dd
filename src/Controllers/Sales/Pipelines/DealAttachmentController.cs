/*
 * Routes deal attachment requests from signed-in users to the attachment service: add, update,
 * delete, paged listing and download. Each action awaits one service call and returns that result
 * as the body, with the status code the result carries. The controller keeps no state beyond the
 * injected service and adds no logic of its own.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealNoteDto;
using obnora.Filters;
using obnora.Services.Sales.Pipelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Pipelines;

[Route("api/deal/attachment")]
[ApiController]
[Authorize]
public class DealAttachmentController : ControllerBase
{
    private readonly IDealAttachmentService _dealAttachmentService;

    public DealAttachmentController(IDealAttachmentService _dealAttachmentService)
    {
        this._dealAttachmentService = _dealAttachmentService;
    }

    /// <summary>
    /// Form binding here and on the update action means clients send form data rather than a JSON
    /// body.
    /// </summary>
    [HttpPost]
    public async Task<object> AddAttachment([FromForm]AddDealAttachmentDto dto)
    {
        var response=await  _dealAttachmentService.AddAttachment(dto);
        return StatusCode(response.StatusCode, response);
    }

    [HttpPut]
    public async Task<object> UpdateAttachment([FromForm] UpdateDealAttachment dto)
    {
        var response = await _dealAttachmentService.UpdateAttachment(dto);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// With no route template, Id and DealId bind from the query string under ApiController
    /// inference.
    /// </summary>
    [HttpDelete]
    public async Task<object> DeleteAttachment(Guid Id, Guid DealId)
    {
        var response = await _dealAttachmentService.DeleteAttachment(Id, DealId);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// A null search or sortBy is passed through unchanged for the service to handle.
    /// </summary>
    [HttpGet("{dealId}")]
    public async Task<object> GetAttachments(
        [FromRoute] Guid dealId,
        [FromQuery] PaginationFilter paginationFilter,
        string? search,
        AttachmentSortBy? sortBy
    )
    {
        var response = await _dealAttachmentService.GetAttachments(
            dealId,
            paginationFilter,
            search,
            sortBy
        );
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// Only the attachment id is needed here, unlike delete, which also takes the deal id.
    /// </summary>
    [HttpGet("download/{Id}")]
    public async Task<object> DownloadAttachment([FromRoute]Guid Id)
    {
        var response = await _dealAttachmentService.DownloadAttachmnet(Id);
        return StatusCode(response.StatusCode, response);
    }
}
