/*
 * Exposes authenticated HTTP endpoints under api/activity/attachment for adding, replacing,
 * deleting, listing and downloading files attached to an activity. Every action passes its bound
 * arguments straight to the injected attachments repository and returns
 * StatusCode(response.StatusCode, response). The repository therefore decides the HTTP status, and
 * its whole response object becomes the body.
 */
using obnora.Utils.ResponseTypes;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Repositories.SalesRepo.ActivitiesRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using obnora.DTO.Pagination;
using obnora.DTO.Global.ListDto.ContactDtos;

namespace obnora.Controllers.Sales.Activities;


[Route("api/activity/attachment")]
[ApiController]
[Authorize]
public class ActivityAttachmentsController : ControllerBase
{
    private IActivityAttachmentsRepo _activityAttachmentsRepo;
    public ActivityAttachmentsController(IActivityAttachmentsRepo activityAttachmentsRepo)
    {
        _activityAttachmentsRepo = activityAttachmentsRepo;
    }

    /// <summary>
    /// Form binding lets the request arrive as multipart/form-data, which is how a file part can
    /// reach the DTO.
    /// </summary>
    [HttpPost]
    public async Task<dynamic> AddAttachment([FromForm] AddActivityAttachmentDto dto)
    {
        var response = await _activityAttachmentsRepo.AddAttachment(dto);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// Id has no route slot or source attribute, so it is read from the query string. The same DTO
    /// used for adding carries the new content.
    /// </summary>
    [HttpPut]
    public async Task<dynamic> UpdateAttachment(Guid Id, [FromForm] AddActivityAttachmentDto dto)
    {
        var response = await _activityAttachmentsRepo.UpdateAttachment(Id, dto);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// Both the attachment Id and its ActivityId are read from the query string and passed on
    /// together.
    /// </summary>
    [HttpDelete]
    public async Task<dynamic> DeleteAttachment(Guid Id, Guid ActivityId)
    {
        var response = await _activityAttachmentsRepo.DeleteAttachment(Id, ActivityId);
        return StatusCode(response.StatusCode, response);
    }

    [HttpGet("{activityId}")]
    public async Task<dynamic> GetAttachments([FromRoute] Guid activityId, [FromQuery] PaginationFilter paginationFilter, string? search, AttachmentSortBy? sortBy)
    {
        var response = await _activityAttachmentsRepo.GetAttachments(activityId, paginationFilter, search, sortBy);
        return StatusCode(response.StatusCode, response);
    }


    /// <summary>
    /// Whatever file data the repository returns travels inside the same serialized response
    /// object, not as a file result.
    /// </summary>
    [HttpGet("download/{Id}")]
    public async Task<dynamic> DownloadAttachment([FromRoute] Guid Id)
    {
        var response = await _activityAttachmentsRepo.DownloadAttachment(Id);
        return StatusCode(response.StatusCode, response);
    }

}
