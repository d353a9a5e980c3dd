/*
 * Provides organization analytics through three POST actions under
 * api/module-analytics/organization. Each action passes the ModuleAnalyticsFilter from the request
 * body to one IOrganizationAnalyticsRepo method and returns its ResponseType, using that object's
 * StatusCode as the HTTP status.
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
    [ApiController]
    [Route("api/module-analytics/organization")]
    [Authorize]
    public class OrganizationAnalyticsController : ControllerBase
    {
        private readonly IOrganizationAnalyticsRepo _organizationAnalyticsRepo;
        /// <summary>
        /// this. is needed here because the parameter hides the field of the same name.
        /// </summary>
        public OrganizationAnalyticsController(IOrganizationAnalyticsRepo _organizationAnalyticsRepo)
        {
            this._organizationAnalyticsRepo = _organizationAnalyticsRepo;
        }

        [HttpPost]
        [Route("organizations-count")]
        public async Task<object> GetOrganizationsCount([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._organizationAnalyticsRepo.GetOrganizationsCount(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("recent-organizations")]
        public async Task<object> GetRecentCreatedOrganizations([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._organizationAnalyticsRepo.GetRecentCreatedOrganizations(filter);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Clients reach this action through its explicit route, so renaming the C# method
        /// GetDealsOrganization changes no URL. The repo call follows the route's
        /// organization-analysis naming.
        /// </summary>
        [HttpPost]
        [Route("organization-analysis")]
        public async Task<object> GetDealsOrganization([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._organizationAnalyticsRepo.GetOrganizationAnalysis(filter);
            return StatusCode(response.StatusCode, response);
        }
    }
}
