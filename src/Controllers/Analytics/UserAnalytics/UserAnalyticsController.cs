/*
 * Exposes per-user analytics reports over HTTP, each as a POST endpoint under api/user-analytics
 * that takes a UserAnalyticsFilter from the JSON body. Every action hands the filter unchanged to
 * one method of the injected IUserAnalyticsRepo. It replies with the status code the repository
 * put on its result and sends that same result object as the body. The controller keeps no state
 * beyond the repository reference, so the endpoints are independent and can be called in any
 * order.
 */
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Repositories.Analytics.UserAnalytics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace obnora.Controllers.Analytics.UserAnalytics
{
    [ApiController]
    [Route("api/user-analytics")]
    [Authorize]
    public class UserAnalyticsController : ControllerBase
    {
        /// <summary>
        /// Set once by the constructor from the dependency-injection container and shared by all
        /// fourteen actions.
        /// </summary>
        private IUserAnalyticsRepo _repo;
        public UserAnalyticsController(IUserAnalyticsRepo repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// Using POST lets the filter travel in the request body; because of [ApiController], a
        /// body that fails model validation gets an automatic 400 response and the repository is
        /// not called.
        /// </summary>
        [HttpPost("engaged-pipelines")]
        public async Task<object> GetEngagedPipelines([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetEngagedPipelines(filter);
            // StatusCode copies the repository's own code onto the response, so a result carrying,
            // say, 404 reaches the client as HTTP 404 with the result serialized as the body; the
            // repository decides success or failure, not this controller.
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("deals-working-with")]
        public async Task<object> GetDealsWorking([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetDealsWorking(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("pipelines-revenue")]
        public async Task<object> GetPipelinesRevenue([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetPipelinesRevenue(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("won-deals")]
        public async Task<object> GetWonDeals([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetWonDeals(filter);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// The route says lost while the method and repository call say Loss; clients use the
        /// route, so renaming the method leaves the URL unchanged.
        /// </summary>
        [HttpPost("lost-deals")]
        public async Task<object> GetLossDeals([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetLossDeals(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("open-deals")]
        public async Task<object> GetOpenDeals([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetOpenDeals(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("closed-deals")]
        public async Task<object> GetClosedDeals([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetClosedDeals(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("moved-deals")]
        public async Task<object> GetMovedDeals([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetMovedDeals(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("deals-by-stages")]
        public async Task<object> GetDealsByStages([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetDealsByStages(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("activities-without-status")]
        public async Task<object> GetActivitiesWithoutStatus([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetActivitiesWithoutStatus(filter);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// The URL segment is completed-activities even though the method name differs; renaming
        /// the method does not change what clients call.
        /// </summary>
        [HttpPost("completed-activities")]
        public async Task<object> GetRecentCompletedActivities([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetRecentCompletedActivities(filter);
            return StatusCode(result.StatusCode, result);
        }   

        [HttpPost("active-activities")]
        public async Task<object> GetRecentActiveActivities([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetRecentActiveActivities(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("products")]
        public async Task<object> GetProducts([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetProducts(filter);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("organizations-contacts")]
        public async Task<object> GetOrganizationsContacts([FromBody] UserAnalyticsFilter filter)
        {
            var result = await _repo.GetOrganizationsContacts(filter);
            return StatusCode(result.StatusCode, result);
        }
    }
}
