/*
 * Publishes pipeline analytics under api/module-analytics/pipeline, all as POST actions that read
 * a ModuleAnalyticsFilter from the body. Each action makes one call: it awaits the
 * IPipelineAnalyticsRepo method for its metric and returns the repo's ResponseType with that
 * object's StatusCode. The metrics are deal counts, pipelines without deals, top-five rankings by
 * won deals, lost deals or revenue, links to users and teams, values, and an overview. The filter
 * passes through untouched, so limits such as the top five live in the repo queries, not here.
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
    /// The class-level [Authorize] covers all eight actions, so none of these metrics can be
    /// reached without authentication.
    /// </summary>
    [ApiController]
    [Route("api/module-analytics/pipeline")]
    [Authorize]
    public class PipelineAnalyticsController : ControllerBase
    {
        private readonly IPipelineAnalyticsRepo _pipelineAnalyticsRepo;
        /// <summary>
        /// Assigning through this. is required because the parameter name hides the field.
        /// </summary>
        public PipelineAnalyticsController(IPipelineAnalyticsRepo _pipelineAnalyticsRepo)
        {
            this._pipelineAnalyticsRepo = _pipelineAnalyticsRepo;
        }

        [HttpPost]
        [Route("pipelines-with-dealscount")]
        public async Task<object> GetPipelinesWithDealsCount([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._pipelineAnalyticsRepo.GetPipelinesWithDealsCount(filter);
            return StatusCode(response.StatusCode, response);
        }
        [HttpPost]
        [Route("pipelines-without-deals")]
        public async Task<object> GetPipelinesWithoutDeals([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._pipelineAnalyticsRepo.GetPipelinesWithoutDeal(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("top5-pipelines-by-won-deals")]
        public async Task<object> GetTop5PipelinesByWonDeals([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._pipelineAnalyticsRepo.GetTop5PipelinesByWonDeals(filter);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost]
        [Route("top5-pipelines-by-lost-deals")]
        public async Task<object> GetTop5PipelinesByLostDeals([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._pipelineAnalyticsRepo.GetTop5PipelinesByLostDeals(filter);
            return StatusCode(response.StatusCode, response);
        }


        /// <summary>
        /// Route templates are matched as literal text, ignoring case, so clients must send this
        /// segment exactly as spelled here. Editing it changes the public URL.
        /// </summary>
        [HttpPost]
        [Route("top5-pipelines-with-highest-reveue")]
        public async Task<object> GetTop5PipelinesWithHighestRevenue([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._pipelineAnalyticsRepo.GetTop5PipelinesWithHighestRevenue(filter);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost]
        [Route("pipelines-connected-with-users-teams")]
        public async Task<object> GetPipelinesConnectedWithUsersTeams([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._pipelineAnalyticsRepo.GetPipelinesConnectedWithUsersTeams(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("pipeline-values")]
        public async Task<object> GetPipelineValues([FromBody] ModuleAnalyticsFilter filter)
        {
            // Pipeline values and the overview below differ only in which repo query runs. Both
            // take the same filter type and map the status the same way.
            ResponseType response = await this._pipelineAnalyticsRepo.GetPipelineValues(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("pipeline-overview")]
        public async Task<object> GetPipelineOverview([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._pipelineAnalyticsRepo.GetPipelineOverview(filter);
            return StatusCode(response.StatusCode, response);
        }
    }
}
