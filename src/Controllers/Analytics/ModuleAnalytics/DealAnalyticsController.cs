/*
 * Exposes deal analytics over HTTP. Each POST action under api/module-analytics/deal reads a
 * ModuleAnalyticsFilter from the JSON body and passes it unchanged to the matching
 * IDealAnalyticsRepo method. It then replies with the repo's ResponseType as the body and that
 * object's StatusCode as the HTTP status. The controller keeps no state beyond the injected repo,
 * so the actions need no call order, and all querying and error reporting happen in the repo.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Repositories.Analytics.ModuleAnalytics;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace obnora.Controllers.Analytics.ModuleAnalytics
{
    /// <summary>
    /// The class-level [Authorize] makes every action require an authenticated caller. Under
    /// [ApiController], a body that fails binding or validation gets a 400 before any action runs.
    /// </summary>
    [ApiController]
    [Route("api/module-analytics/deal")]
    [Authorize]
    public class DealAnalyticsController : ControllerBase
    {
        private readonly IDealAnalyticsRepo _dealAnalyticsRepo;
        /// <summary>
        /// The parameter has the same name as the field, so the assignment must go through this. to
        /// reach the field. Without it the parameter would be assigned to itself and the field
        /// would stay null.
        /// </summary>
        public DealAnalyticsController(IDealAnalyticsRepo _dealAnalyticsRepo) 
        {
            this._dealAnalyticsRepo = _dealAnalyticsRepo;
        }

        [HttpPost]
        [Route("deals-activities-count")]
        public async Task<object> GetDealsActivitiesCount([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._dealAnalyticsRepo.GetDealsActivtiesCount(filter);
            // The HTTP status comes from the repo's result, not from the controller, so a failure
            // the repo reports in ResponseType becomes a matching HTTP error with the same object
            // as the body.
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("revenue-by-users")]
        public async Task<object> GetRevenueByUsers([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._dealAnalyticsRepo.GetRevenueByUsers(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("recent-activities")]
        public async Task<object> GetRecentActivities([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._dealAnalyticsRepo.GetRecentActivities(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("deals-by-stages")]
        public async Task<object> GetDealsByStages([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._dealAnalyticsRepo.GetDealsByStages(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("engaged-users")]
        public async Task<object> GetUsersEngagedDeals([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._dealAnalyticsRepo.GetUsersEngagedDeals(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("stages-wise-value")]
        public async Task<object> GetStageWisePipelineValue([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._dealAnalyticsRepo.GetStageWisePipelineValue(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("deals-by-pipelines")]
        public async Task<object> GetDealsByPipelines([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._dealAnalyticsRepo.GetDealsByPipelines(filter);
            return StatusCode(response.StatusCode, response);
        }
    }

}
