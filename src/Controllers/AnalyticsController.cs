/*
 * Serves lookup data for analytics screens under api/shared-analytics-detail: pipelines for a
 * filter, activity statuses, users and teams. Each action calls one method on the injected
 * IAnalyticsSharedRepo and returns its result with the status code that result carries.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Repositories.Analytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Analytics
{
    [ApiController]
    [Route("api/shared-analytics-detail")]
    [Authorize]
    public class AnalyticsSharedController : ControllerBase
    {
        private IAnalyticsSharedRepo _analyticsShareRepo;
        public AnalyticsSharedController(IAnalyticsSharedRepo _analyticsShareRepo)
        {
            this._analyticsShareRepo = _analyticsShareRepo;
        }

        /// <summary>
        /// There is no [FromBody] here, but [ApiController] still binds a complex parameter such as
        /// ModuleAnalyticsFilter from the request body.
        /// </summary>
        [HttpPost("pipelines-DDL")]
        public async Task<object> GetPipelinesDDL(ModuleAnalyticsFilter filter)
        {
            var result = await _analyticsShareRepo.GetPipelinesDDL(filter);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// This and the GET endpoints below take no parameters, so any narrowing of the statuses,
        /// users or teams returned happens inside the repository.
        /// </summary>
        [HttpGet("activity-statuses-DDL")]
        public async Task<object> GetActivityStatus()
        {
            var result = await _analyticsShareRepo.GetActivityStatusDDL();
            return StatusCode(result.StatusCode, result);
        }
        [HttpGet("users")]
        public async Task<object> GetUsers()
        {

            var result = await _analyticsShareRepo.GetUsers();
            return StatusCode(result.StatusCode, result);
        }
        [HttpGet("teams")]
        public async Task<object> GetTeams()
        {
            var result = await _analyticsShareRepo.GetTeams();
            return StatusCode(result.StatusCode, result);
        }
    }
}
