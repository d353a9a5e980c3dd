/*
 * Serves email analytics under api/email-analytics. POST actions take a CounterEmailAnalyticDto
 * filter from the JSON body, while GET actions take nothing or a route id. Each action calls one
 * IEmailAnalyticRepo method and returns that method's ResponseType, using its StatusCode as the
 * HTTP status. Besides counts and KPI views, it handles reports: generate-reports takes a
 * GenerateEmailAnalyticReportDto, get-generated-reports lists reports, and
 * download-generated-reports fetches one by id. The controller keeps no state between these calls,
 * so any link between them lives in the repo.
 */
using obnora.DTO.Analytics.ModuleAnalytics.Email;
using obnora.Repositories.Analytics.ModuleAnalytics;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace obnora.Controllers.Analytics.ModuleAnalytics
{
    /// <summary>
    /// The class-level [Authorize] means every route here requires an authenticated caller.
    /// </summary>
    [ApiController]
    [Route("api/email-analytics")]
    [Authorize]
    public class EmailAnalyticController : ControllerBase
    {
        private readonly IEmailAnalyticRepo _repo;

        public EmailAnalyticController(IEmailAnalyticRepo repo)
        {
            this._repo = repo;
        }

        /// <summary>
        /// Unlike the POST actions, this GET has no filter, so the repo call gets no input from the
        /// caller.
        /// </summary>
        [HttpGet("accounts")]
        public async Task<object> GetEmailCAccountAsync()
        {
            ResponseType response = await this._repo.GetEmailAccountsAsync();
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("counts")]
        public async Task<object> GetEmailCountAsync([FromBody] CounterEmailAnalyticDto filter)
        {
            ResponseType response = await this._repo.GetEmailCountAsync(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("open-closed-kpis")]
        public async Task<object> GetOpenClosedAnalyticsAsync([FromBody] CounterEmailAnalyticDto filter)
        {
            ResponseType response = await this._repo.GetOpenClosedAnalyticsAsync(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("responded-not-responded-kpis")]
        public async Task<object> GetRespondedNotRespondedAsync([FromBody] CounterEmailAnalyticDto filter)
        {
            ResponseType response = await this._repo.GetRespondedNotRespondedAsync(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("email-analysis")]
        public async Task<object> GetTopEmailAnalysisAsync([FromBody] CounterEmailAnalyticDto filter)
        {
            ResponseType response = await this._repo.GetTopEmailAnalysisAsync(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("associated-accounts")]
        public async Task<object> GetAssociatedAccountAsync([FromBody] CounterEmailAnalyticDto filter)
        {
            ResponseType response = await this._repo.GetAssociatedAccountAsync(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("interactions")]
        public async Task<object> GetTopInteractionAsync([FromBody] CounterEmailAnalyticDto filter)
        {
            ResponseType response = await this._repo.GetTopInteractionAsync(filter);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Takes no filter, so the repo alone decides which generated reports are returned.
        /// </summary>
        [HttpGet("get-generated-reports")]
        public async Task<object> GetEmailGeneratedReportsAsync()
        {
            ResponseType response = await this._repo.GetEmailGeneratedReportsAsync();
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("generate-reports")]
        public async Task<object> GenerateEmailReportAsync([FromBody] GenerateEmailAnalyticReportDto filter)
        {
            ResponseType response = await this._repo.GenerateEmailReportAsync(filter);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The :guid constraint stops a segment that is not a GUID from matching this route, so
        /// routing answers 404 before the repo is reached. For example,
        /// download-generated-reports/abc never calls DownloadGeneratedEmailReportAsync.
        /// </summary>
        [HttpGet("download-generated-reports/{id:guid}")]
        public async Task<object> DownloadGeneratedEmailReportAsync(Guid id)
        {
            ResponseType response = await this._repo.DownloadGeneratedEmailReportAsync(id);
            return StatusCode(response.StatusCode, response);
        }

    }
}
