/*
 * Serves a deal's activity list through one GET for signed-in users, passing the deal id, paging
 * filter and optional search to the activity service.
 */
using obnora.DTO.Pagination;
using obnora.Filters;
using obnora.Services.Sales.Pipelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Pipelines;

[Route("api/deal/activity")]
[ApiController]
[Authorize]
public class DealActivityController : ControllerBase
{
    
    private readonly IActivityService _activityService;
    public DealActivityController(IActivityService _activityService)
    {
        this._activityService = _activityService;
    }
    [HttpGet("{dealId}")]
    public async Task<object> GetActivities([DealExists]Guid dealId,[FromQuery]PaginationFilter paginationFilter,string? search)
    {
        var result= await _activityService.GetActivities(dealId,paginationFilter,search);
        // The service result supplies both the HTTP status and the response body, so this action
        // never picks a status itself.
        return StatusCode(result.StatusCode,result);
    }
}
