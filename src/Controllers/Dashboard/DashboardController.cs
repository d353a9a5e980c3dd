/*
 * Exposes the dashboard endpoints under api/dashboard, and every one of them requires an
 * authenticated caller. Nearly every action is a thin pass-through: it binds the request into a
 * DTO or route value, awaits one IDashboardRepo call, and returns that repository result both as
 * the body and, through its StatusCode, as the HTTP status. The repository therefore alone decides
 * success or failure. The export action is the exception: it hands the work to a Hangfire
 * background job and answers 202 Accepted at once, before any export has run.
 */
using Azure;
using obnora.DTO;
using obnora.DTO.Dashboard;
using obnora.DTO.Emails.Dashboard;
using obnora.DTO.Pagination;
using obnora.Repositories.Dashboard;
using obnora.Utils.ResponseTypes;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics.Metrics;

namespace obnora.Controllers.Dashboard
{
    /// <summary>
    /// Dashboard Controller
    /// </summary>
    [ApiController]
    [Route("api/dashboard")]
    [Authorize]
    public class DashboardController : ControllerBase
    {
        /// <summary>
        /// Repository that every action delegates to; the controller keeps no other per-request
        /// state, so each response depends only on what this repository returns.
        /// </summary>
        private IDashboardRepo _dashboardRepo;
        private readonly ILogger<DashboardController> _logger;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_dashboardRepo"></param>
        /// <param name="_logger"></param>
        public DashboardController(IDashboardRepo _dashboardRepo, ILogger<DashboardController> _logger)
        {
            this._dashboardRepo = _dashboardRepo!;
            this._logger = _logger;
        }

        /// <summary>
        /// Get Dashboard Stats
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("get-deals-activities-count")]
        public async Task<object> GetDealsActivitiesCount([FromBody] DashboardFilteringDto dto)
        {
            // The repository result carries its own status code, which is copied into the HTTP
            // response, so a 404 or 500 reported by the repository reaches the client with the
            // same object as the body.
            var response = await _dashboardRepo.GetDashboardData(dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Get KPIs for a specific metric with pagination
        /// </summary>
        /// <param name="paginationFilter">Pagination settings</param>
        /// <param name="dto">The KPI detail request</param>
        /// <returns>KPI details with pagination</returns>
        [HttpGet]
        [Route("get-kpi-details")]
        public async Task<object> GetKPIDetails([FromQuery] PaginationFilter paginationFilter, [FromQuery] DashboardKPIDetailDto dto)
        {
            // Both the pagination settings and the KPI request are complex types marked FromQuery,
            // so their properties are read from query-string keys rather than from a request body.
            var response = await _dashboardRepo.GetKPIDetails(paginationFilter, dto);
            return StatusCode(response.StatusCode, response);
        }



        [HttpPost]
        [Route("get-team-average-response-and-resolution-time")]
        public async Task<object> GetTeamAverageResponseAndResolutionTimeAsync([FromBody] DashboardResolutionTimeRequest dto)
        {
            var response = await _dashboardRepo.GetTeamAverageResponseAndResolutionTimeAsync(dto);
            return StatusCode(response.StatusCode, response);
        }
        /// <summary>
        /// teamId is filled from the {teamId} segment of the route and passed on as a plain string,
        /// with no parsing or checking in this action.
        /// </summary>
        [HttpGet]
        [Route("get-team-users/{teamId}")]
        public async Task<object> GetTeamUsersAsync(string teamId)
        {
            var response = await _dashboardRepo.GetTeamUsersAsync(teamId);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("get-user-average-response-and-resolution-time")]
        public async Task<object> GetUserAverageResponseAndResolutionTimeAsync([FromBody] UserDashboardResolutionTimeRequest dto)
        {
            var response = await _dashboardRepo.GetUserAverageResponseAndResolutionTimeAsync(dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("get-pipelines-children-ddl")]
        public async Task<object> GetPipelineswithChildren([FromBody] PipelineChildrenDto dto)
        {
            // Only UserTeamId is taken from the posted body; this action ignores any other fields
            // of PipelineChildrenDto.
            var response = await _dashboardRepo.GetPipelinesAndChildPipelines(dto.UserTeamId);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet]
        [Route("get-stages/{pipelineId}")]
        public async Task<object> GetStagesByPipeline([FromRoute] string pipelineId)
        {
            var response = await _dashboardRepo.GetStagesByPipeline(pipelineId);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("get-pipeline-stats")]
        public async Task<object> GetPipelineStats([FromBody] DashboardFilteringDto dto)
        {
            var response = await _dashboardRepo.GetPipelineStats(dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("get-users-revenue")]
        public async Task<object> GetUserRevenue([FromBody] DashboardFilteringDto dto)
        {
            var response = await _dashboardRepo.GetUsersRevenue(dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Get Email KPIs
        /// </summary>
        /// <param name="emailKpiDto">The DTO containing filtering parameters for email KPIs</param>
        /// <returns>ResponseType object containing email KPIs or error status</returns>
        [HttpPost]
        [Route("email-kpis")]
        public async Task<IActionResult> GetEmailKpisAsync(EmailKpiDto emailKpiDto)
        {
            // EmailKpiDto has no binding attribute, but on an ApiController a complex-type
            // parameter is inferred to come from the JSON body, the same as the explicit FromBody
            // used by other actions.
            var response = await _dashboardRepo.GetEmailKpisAsync(emailKpiDto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Gets open tickets grouped by priority, filtered by user and date range.
        /// </summary>
        /// <param name="dto"></param>
        /// <returns>ResponseType object containing open tickets by priority or error status</returns>
        [HttpPost]
        [Route("open-tickets-by-priority")]
        public async Task<IActionResult> OpenTicketByPriorityAsync(OpenTicketByPriorityDto dto)
        {
            var response = await _dashboardRepo.OpenTicketByPriorityAsync(dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Get Email Closed KPIs
        /// </summary>
        /// <param name="emailKpiDto">The DTO containing filtering parameters for email KPIs</param>
        /// <returns>ResponseType object containing email KPIs or error status</returns>
        [HttpPost]
        [Route("email-closed-kpis")]
        public async Task<IActionResult> GetEmailClosedKpisAsync(EmailKpiDto emailKpiDto)
        {
            var response = await _dashboardRepo.GetEmailClosedKpisAsync(emailKpiDto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Get Email Analysis KPIs
        /// </summary>
        /// <param name="emailKpiDto">The DTO containing filtering parameters for email KPIs</param>
        /// <returns>ResponseType object containing email KPIs or error status</returns>
        [HttpPost]
        [Route("email-analysis-kpis")]
        public async Task<IActionResult> GetEmailAnalysisKpisAsync(EmailKpiDto emailKpiDto)
        {
            var response = await _dashboardRepo.GetEmailAnalysisKpisAsync(emailKpiDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet]
        [Route("email-ddl")]
        public async Task<IActionResult> GetEmailDDLAsync()
        {
            var response = await _dashboardRepo.GetEmailDDLAsync();
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("get-users-deals")]
        public async Task<object> GetUserDeals([FromBody] DashboardFilteringDto dto)
        {
            var response = await _dashboardRepo.GetUsersDeals(dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("deals-card")]
        public async Task<object> GetDealsCards([FromBody] DashboardFilteringDto dto, string? search, int? sort)
        {
            // The filter DTO comes from the JSON body, while search and sort are simple types
            // without attributes and are bound from the query string; either may be omitted and is
            // then passed on as null.
            var response = await _dashboardRepo.GetPipelineAndDeals(dto, search, sort);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet]
        [Route("get-users")]
        public async Task<object> GetUsers()
        {
            var response = await _dashboardRepo.GetUsers();
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet]
        [Route("get-teams")]
        public async Task<object> GetTeams()
        {
            var response = await _dashboardRepo.GetTeams();
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet]
        [Route("email-not-responded")]
        public async Task<object> GetEmailNotResponded()
        {
            var response = await _dashboardRepo.GetEmailNotResponedSetting();
            return StatusCode(response.StatusCode, response);
        }



        /// <summary>
        /// Unlike the other actions, this one does not wait for the work to finish: the export runs
        /// later on a Hangfire worker, so the response only says whether the job was queued.
        /// </summary>
        [HttpPost]
        [Route("export-reports-data")]
        public async Task<object> ExportAnalyticsAndReportsData([FromBody] DTO.Reports.ReportsDto dto)
        {
            try
            {
                // Every dto access here uses the null-conditional operator because this log line
                // runs before the null check. ReportOptions is joined into one comma-separated
                // string, or logged as "None" when absent.
                _logger.LogInformation("Export reports data request received. UserId: {UserId}, ExportOptions: {ExportOptions}, ReportOptions: {ReportOptions}",
                    dto?.UserId, dto?.ExportOptions, dto?.ReportOptions != null ? string.Join(", ", dto.ReportOptions) : "None");

                // A null body is rejected with 400 before anything is queued.
                if (dto == null)
                {
                    _logger.LogWarning("Export reports data request received with null DTO");
                    return BadRequest(new ApiResponse<string>("Request body cannot be null"));
                }

                // Hangfire serializes the method call and the dto argument into job storage
                // instead of running it now. When a worker later executes the job, it resolves an
                // IDashboardRepo through its job activator rather than reusing this controller's
                // instance, and it works on the stored copy of dto.
                BackgroundJob.Enqueue(() => _dashboardRepo.ExportAnalyticsAndReportsData(dto));

                _logger.LogInformation("Export reports data job queued successfully for UserId: {UserId}", dto.UserId);
                // 202 is returned as soon as the job is stored, so errors thrown later inside the
                // export are not reported through this response.
                return Accepted(new ApiResponse<string>("Report export started"));
            }
            catch (Exception ex)
            {
                // Reached when queuing itself throws, for example when job storage cannot be
                // written; the exception message is sent back to the client inside the 500 error
                // body.
                _logger.LogError(ex, "Error queuing export reports data job for UserId: {UserId}", dto?.UserId);
                return StatusCode(500, new ApiErrorResponse<string, string>("Failed to start report export", ex.Message));
            }
        }
    }
}
