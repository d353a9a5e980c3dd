/*
 * Serves activity analytics under api/module-analytics/activity as POST endpoints, each taking a
 * ModuleAnalyticsFilter from the JSON body. Each action passes the filter unchanged to one
 * IActivityAnalyticsRepo method and returns that result with the status code the result carries.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Repositories.Analytics.ModuleAnalytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Analytics.ModuleAnalytics
{
    [ApiController]
    [Route("api/module-analytics/activity")]
    [Authorize]
    public class ActivityAnalyticsController : ControllerBase
    {
        private IActivityAnalyticsRepo _activityAnalyticsRepo;
        public ActivityAnalyticsController(IActivityAnalyticsRepo _activityAnalyticsRepo)
        {
            this._activityAnalyticsRepo = _activityAnalyticsRepo;
        }

        /// <summary>
        /// The URL is activities-count and the repository call is GetActivitiesCount; the Deals
        /// prefix appears only in this method's name.
        /// </summary>
        [HttpPost("activities-count")]
        public async Task<object> GetDealsActivitiesCount([FromBody] ModuleAnalyticsFilter filter)
        {
            var result = await _activityAnalyticsRepo.GetActivitiesCount(filter);
            // A body that fails model validation never reaches this line, because [ApiController]
            // answers 400 first; otherwise the repository's status code is used as is.
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("activities-without-status")]
        public async Task<object> GetActivitiesWithoutStatus([FromBody] ModuleAnalyticsFilter filter)
        {
            var result = await _activityAnalyticsRepo.GetActivitiesWithoutStatus(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("recent-activities")]
        public async Task<object> GetRecentActivities([FromBody] ModuleAnalyticsFilter filter)
        {
            var result = await _activityAnalyticsRepo.GetRecentActivities(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("most-activities-by-users")]
        public async Task<object> GetMostActivitiesByUsers([FromBody] ModuleAnalyticsFilter filter)
        {
            var result = await _activityAnalyticsRepo.GetMostActivitiesByUsers(filter);
            return StatusCode(result.StatusCode, result);
        }
    }
}
