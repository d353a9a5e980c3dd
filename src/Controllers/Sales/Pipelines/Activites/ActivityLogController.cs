/*
 * Returns the log entries of one activity at GET api/activity/log/{activityId} to authenticated
 * callers. It passes the route id to the logs repository and uses the repository's StatusCode as
 * the HTTP status, with its response as the body.
 */
using obnora.Utils.ResponseTypes;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Repositories.SalesRepo.ActivitiesRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Activities;


[Route("api/activity/log")]
[ApiController]
[Authorize]
public class ActivityLogController : ControllerBase
{
    private IActivityLogsRepo _activityLogsRepo;
    public ActivityLogController(IActivityLogsRepo activityLogsRepo)
    {
        _activityLogsRepo = activityLogsRepo;
    }

    [HttpGet("{activityId}")]
    public async Task<dynamic> GetLogs([FromRoute] Guid activityId)
    {
        var response = await _activityLogsRepo.GetLogs(activityId);
        return StatusCode(response.StatusCode, response);
    }
}
