/*
 * Declares writing and querying audit log entries.
 */
using obnora.DTO.Pagination;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo
{
    public interface IAuditLogRepo
    {
        /// <summary>
        /// Writing returns a plain Task, not a ResponseType; only userId, actionType, category and
        /// description must be passed, and the rest default to null.
        /// </summary>
        Task CreateAuditLog(Guid? userId, string actionType, string category, string description, string? ipAddress = null, string? entityType = null, Guid? entityId = default);
        Task<ResponseType> GetAuditLogs(PaginationFilter filter, string? search, string? actionCategory, string? sortBy, string? sortOrder, DateTime? startDate, DateTime? endDate);
    }
}
