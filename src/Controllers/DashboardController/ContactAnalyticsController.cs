/*
 * Exposes two authenticated POST endpoints that pass a ModuleAnalyticsFilter from the request body
 * to the contact analytics repository and return its result.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Repositories.Analytics.ModuleAnalytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Analytics.ModuleAnalytics
{
    [ApiController]
    [Route("api/module-analytics/contact")]
    [Authorize]
    public class ContactAnalyticsController : ControllerBase
    {
        private IContactAnalyticsRepo _contactAnalyticsRepo;
        /// <summary>
        /// The repository is supplied by ASP.NET Core dependency injection when the controller is
        /// created per request.
        /// </summary>
        public ContactAnalyticsController(IContactAnalyticsRepo _contactAnalyticsRepo)
        {
            this._contactAnalyticsRepo = _contactAnalyticsRepo;
        }

        [HttpPost("contacts-count")]
        public async Task<object> GetContactsCount([FromBody] ModuleAnalyticsFilter filter)
        {
            var result = await _contactAnalyticsRepo.GetContactCounts(filter);
            // The HTTP status comes from the repository result itself, so the serialized body and
            // the response status always carry the same code.
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("contact-analysis")]
        public async Task<object> GetContactAnalysis([FromBody] ModuleAnalyticsFilter filter)
        {
            var result = await _contactAnalyticsRepo.GetContactsAnalysis(filter);
            return StatusCode(result.StatusCode, result);
        }
    }
}
