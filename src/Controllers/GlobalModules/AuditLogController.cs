/*
 * Serves audit log entries through one authorized GET endpoint. It forwards the paging, search,
 * category, sort and date-range query values to the audit log repository and answers with the
 * repository's own status code and body.
 */
using obnora.DTO.Pagination;
using obnora.Repositories.GlobalModulesRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.Settings
{
    [Route("api/audit-logs")]
    [ApiController]
    [Authorize]
    public class AuditLogController : ControllerBase
    {
        private readonly IAuditLogRepo _auditLogRepo;


        public AuditLogController(IAuditLogRepo _auditLogRepo)
        {
            this._auditLogRepo = _auditLogRepo;
        }

        [HttpGet]
        public async Task<IActionResult> GetAuditLogs([FromQuery] PaginationFilter filter, [FromQuery] string? Search, [FromQuery] string? ActionCategory, [FromQuery] string? SortBy, [FromQuery] string? SortOrder, [FromQuery] DateTime? StartDate, [FromQuery] DateTime? EndDate)
        {
            // Every filter except the paging object is optional and reaches the repository as null
            // when absent. A date that fails to parse is rejected with a 400 by [ApiController]
            // before this runs.
            var response = await _auditLogRepo.GetAuditLogs(filter, Search, ActionCategory, SortBy, SortOrder, StartDate, EndDate);
            return StatusCode(response.StatusCode, response);
        }
    }
}
