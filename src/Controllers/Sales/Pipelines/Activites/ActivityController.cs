/*
 * Serves authenticated HTTP endpoints under api/activity for listing, reading, creating, updating,
 * opening, closing and deleting activities. It also changes or removes their status and returns
 * dropdown lists and statistics. Each action forwards its bound values unchanged to the injected
 * activities repository. Most wrap the result with StatusCode(response.StatusCode, response), so
 * the repository's code becomes the HTTP status. GetActivity and GetPiplineTickets return the
 * repository result as is.
 */
using obnora.Utils.ResponseTypes;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Repositories.SalesRepo.ActivitiesRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using obnora.DTO.Pagination;
using obnora.Utils.Enums;

namespace obnora.Controllers.Sales.Activities;

[ApiController]
[Route("api/activity")]
[Authorize]
public class ActivityController : ControllerBase
{
    private readonly IActivitiesRepo _repo;

    public ActivityController(IActivitiesRepo repo)
    {
        _repo = repo;
    }

    /// <summary>
    /// Paging fields, Search, SortBy and FilterBy come from the query string, and the nullable ones
    /// reach the repository as null when omitted. displayType falls back to "grid". Because the
    /// typed response is returned directly rather than through StatusCode, MVC sends it with status
    /// 200 and the repository's StatusCode appears only in the body.
    /// </summary>
    [HttpGet]
    [Consumes("application/json")]
    [Produces("application/json")]
    [ProducesResponseType(typeof(DynamicResponseType<DTO.ActivityDisplayTypeResponse>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(DynamicResponseType<dynamic>), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(DynamicResponseType<dynamic>), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(DynamicResponseType<dynamic>), StatusCodes.Status404NotFound)]
    public async Task<DynamicResponseType<DTO.ActivityDisplayTypeResponse>> GetActivity([FromQuery] PaginationFilter paginationFilter, string? Search, int? SortBy, ActivityFilter? FilterBy, string displayType = "grid")
    {
        var result = await _repo.GetActivities(Search, SortBy, FilterBy, paginationFilter, displayType);
        return result;
    }

    /// <summary>
    /// activityId is taken from the route segment after api/activity.
    /// </summary>
    [HttpGet("{activityId}")]
    public async Task<dynamic> GetActivityById(Guid activityId)
    {
        var response = await _repo.GetActivityById(activityId);

        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// statusId comes from the route, while the paging filter, search, sortBy and filterBy come
    /// from the query string.
    /// </summary>
    [HttpGet("get-activities-by-status/{statusId}")]
    public async Task<dynamic> GetActivitiesByStatus([FromQuery] PaginationFilter filter, Guid statusId, string? search, int? sortBy, ActivityFilter? filterBy)
    {
        var response = await _repo.GetActivitiesByStatus(filter, statusId, search, sortBy, filterBy);
        return StatusCode(response.StatusCode, response);
    }


    /// <summary>
    /// The complex DTO parameter is bound from the JSON body by ApiController inference.
    /// </summary>
    [HttpPost]
    public async Task<dynamic> CreateActivity(DTO.Sales.PipelineDto.ActivityDto.CreateActivityDto create)
    {
        var response = await _repo.CreateActivity(create);

        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// The update DTO comes from the body and Id from the route.
    /// </summary>
    [HttpPut("{Id}")]
    public async Task<dynamic> UpdateActivity(DTO.Sales.PipelineDto.ActivityDto.ActivityUpdateDto activityUpdate, Guid Id)
    {
        var response = await _repo.UpdateActivity(activityUpdate, Id);

        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// The route has no {Id} slot, so the activity id is read from the query string, as in
    /// OpenActivity below.
    /// </summary>
    [HttpPut("close-activity")]
    public async Task<dynamic> CloseActivity(Guid Id)
    {
        var response = await _repo.CloseActivity(Id);

        return StatusCode(response.StatusCode, response);
    }

    [HttpPut("open-activity")]
    public async Task<dynamic> OpenActivity(Guid Id)
    {
        var response = await _repo.OpenActivity(Id);

        return StatusCode(response.StatusCode, response);
    }


    [HttpDelete("delete/{Id}")]
    public async Task<dynamic> DeleteActivity(Guid Id)
    {
        var response = await _repo.DeleteActivity(Id);
        return StatusCode(response.StatusCode, response);
    }

    [HttpPut("update-status/{Id}")]
    public async Task<dynamic> UpdateStatus(Guid Id, [FromQuery] Guid statusId)
    {
        var response = await _repo.UpdateStatus(Id, statusId);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// statusId is optional, and when it is absent the repository receives null.
    /// </summary>
    [HttpDelete("delete-activity-status/{Id}")]
    public async Task<dynamic> DeleteActivityStatus(Guid Id, [FromQuery] Guid? statusId)
    {
        var response = await _repo.DeleteActivityStatus(Id, statusId);
        return StatusCode(response.StatusCode, response);
    }

    [HttpGet("get-pipelines-deals-DDL")]
    public async Task<dynamic> GetPipelineDeals()
    {
        var response = await _repo.GetPipelineDealsDDL();
        return StatusCode(response.StatusCode, response);
    }

    [HttpGet("get-users-teams-DDL")]
    public async Task<dynamic> GetUsersTeamsDDL()
    {
        var response = await _repo.GetUsersTeamsDDL();
        return StatusCode(response.StatusCode, response);
    }

    [HttpGet("get-pipline-deals-ddl")]
    public async Task<dynamic> GetPiplineTickets()
    {
        var response = await _repo.GetPiplineTickets();
        return response;
    }

    /// <summary>
    /// Omitting the query value selects AllActivities.
    /// </summary>
    [HttpGet("get-detail-statistics")]
    public async Task<dynamic> GetActivityStatistics([FromQuery] ActivityFilterNew activityFilterNew = ActivityFilterNew.AllActivities)
    {
        var response = await _repo.GetActivityStatistics(activityFilterNew);
        return StatusCode(response.StatusCode, response);
    }


    /// <summary>
    /// Without the query flag, showAllClosed is false.
    /// </summary>
    [HttpGet("get-closed-activities")]
    public async Task<dynamic> GetClosedActivities([FromQuery] bool showAllClosed = false)
    {
        var response = await _repo.GetClosedActivities(showAllClosed);
        return StatusCode(response.StatusCode, response);
    }
}
