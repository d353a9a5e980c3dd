/*
 * Records audit entries and reads them back as a filtered, sorted, paged list. CreateAuditLog
 * builds one AuditLog and saves it at once. When the caller passes no IP address, it takes one
 * from the current request. Any exception it hits is swallowed, so callers never see a failure.
 * GetAuditLogs reads the caller's timezone, date/time formats and user id from the JWT and
 * resolves their parent id. It builds the query in steps, counts the matches, loads one page and
 * converts its dates to local time. It returns everything in a ResponseType with paging metadata.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.GlobalModulesRepo
{
    public class AuditLogRepo : IAuditLogRepo
    {
        private readonly DatabaseContext _context;
        private readonly ITimezoneHelper _timezoneHelper;
        private readonly IJwtToken _jwt;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public AuditLogRepo(DatabaseContext _context, ITimezoneHelper _timezoneHelper, IJwtToken _jwt, IHttpContextAccessor _httpContextAccessor)
        {
            this._context = _context;
            this._timezoneHelper = _timezoneHelper;
            this._jwt = _jwt;
            this._httpContextAccessor = _httpContextAccessor;
        }

        /// <summary>
        /// Uses the first entry of X-Forwarded-For when that header is present and non-empty,
        /// trimming spaces, so "a, b" yields "a". Otherwise it falls back to the connection's
        /// remote address. Returns null when there is no current HTTP context.
        /// </summary>
        private string? GetClientIpAddress()
        {
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext == null) return null;

            var forwardedFor = httpContext.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (!string.IsNullOrEmpty(forwardedFor))
            {
                return forwardedFor.Split(',')[0].Trim();
            }

            return httpContext.Connection.RemoteIpAddress?.ToString();
        }

        /// <summary>
        /// SaveChangesAsync commits everything tracked on this shared context, not only the new
        /// entry. Because of the empty catch, a failed insert returns normally and leaves no trace
        /// for the caller.
        /// </summary>
        public async Task CreateAuditLog(Guid? userId, string actionType, string category, string description, string? ipAddress = null, string? entityType = null, Guid? entityId = null)
        {
            try
            {
                var auditLog = new AuditLog
                {
                    UserId = userId,
                    ActionType = actionType,
                    Category = category,
                    Description = description,
                    IpAddress = ipAddress ?? GetClientIpAddress(),
                    EntityType = entityType,
                    EntityId = entityId
                };

                _context.AuditLogs.Add(auditLog);
                await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The page comes from filter. The optional arguments narrow and order the rows before
        /// paging, and each one is skipped when it is null or empty.
        /// </summary>
        public async Task<ResponseType> GetAuditLogs(PaginationFilter filter, string? search, string? actionCategory, string? sortBy, string? sortOrder, DateTime? startDate, DateTime? endDate)
        {
            ResponseType response = new ResponseType();
            try
            {
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();
                var authUserId = _jwt.ExtractUserId();
                var extractData = new ExtractParentId(_context);
                // Visibility is keyed on the parent id rather than the caller's own id, so users
                // under the same parent see the same log.
                var parentId = await extractData.GetParentIdAsync(authUserId);

                // Keeps system entries with no user, entries made by the parent itself, and
                // entries by any user whose ParentId is that parent.
                var query = _context.AuditLogs
                    .AsNoTracking()
                    .Include(x => x.User)
                    .Where(x => x.UserId == null || x.UserId == parentId || (x.User != null && x.User.ParentId == parentId))
                    .AsQueryable();

                // "All" is treated the same as no category.
                if (!string.IsNullOrEmpty(actionCategory) && actionCategory != "All")
                {
                    query = query.Where(x => x.Category == actionCategory);
                }

                if (!string.IsNullOrEmpty(search))
                {
                    // Both sides are lowercased, so matching ignores case: "Login" matches a
                    // search for "LOGIN".
                    var searchLower = search.ToLower();
                    query = query.Where(x =>
                        (x.User != null && x.User.Name.ToLower().Contains(searchLower)) ||
                        x.ActionType.ToLower().Contains(searchLower) ||
                        x.Description.ToLower().Contains(searchLower) ||
                        (x.EntityType != null && x.EntityType.ToLower().Contains(searchLower)) ||
                        x.Category.ToLower().Contains(searchLower)
                    );
                }

                if (startDate.HasValue)
                    query = query.Where(x => x.CreatedAt >= startDate.Value);

                // Compares against endDate plus one day, so a date-only endDate at midnight takes
                // in that whole day.
                if (endDate.HasValue)
                    query = query.Where(x => x.CreatedAt <= endDate.Value.AddDays(1));

                // An unrecognised sortBy falls back to newest first. Any sortOrder other than
                // "desc" sorts ascending. For username, system entries sort under an empty name,
                // so they come first when ascending.
                if (!string.IsNullOrEmpty(sortBy))
                {
                    query = sortBy.ToLower() switch
                    {
                        "username" => sortOrder == "desc" ? query.OrderByDescending(x => x.User != null ? x.User.Name : "") : query.OrderBy(x => x.User != null ? x.User.Name : ""),
                        "actiontype" => sortOrder == "desc" ? query.OrderByDescending(x => x.ActionType) : query.OrderBy(x => x.ActionType),
                        "category" => sortOrder == "desc" ? query.OrderByDescending(x => x.Category) : query.OrderBy(x => x.Category),
                        "ipaddress" => sortOrder == "desc" ? query.OrderByDescending(x => x.IpAddress) : query.OrderBy(x => x.IpAddress),
                        _ => query.OrderByDescending(x => x.CreatedAt)
                    };
                }
                else
                {
                    query = query.OrderByDescending(x => x.CreatedAt);
                }

                // Counted before Skip/Take, so totalCount covers every matching row, not just this
                // page.
                var totalCount = await query.CountAsync();

                // Assumes PageNumber starts at 1. For example, page 3 with size 20 skips 40 rows
                // and takes 20.
                var auditLogs = await query
                    .Skip((filter.PageNumber - 1) * filter.PageSize)
                    .Take(filter.PageSize)
                    .ToListAsync();
                // Runs in memory on the loaded page only and fills FormattedCreatedAt for the
                // response.
                auditLogs.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

                // For example, 45 rows with size 20 on page 2 gives 40 < 45, so hasNextPage is
                // true. totalPages is Ceiling(2.25) = 3.
                var hasNextPage = (filter.PageNumber * filter.PageSize) < totalCount;
                var hasPreviousPage = filter.PageNumber > 1;
                double totalPagesDouble = (double)totalCount / filter.PageSize;
                int totalPages = Convert.ToInt32(Math.Ceiling(totalPagesDouble));

                // Entries without a user show "System" as the user name.
                var result = auditLogs.Select(log => new
                {
                    log.Id,
                    log.CreatedAt,
                    log.FormattedCreatedAt,
                    UserName = log.User?.Name ?? "System",
                    log.ActionType,
                    log.Category,
                    log.Description,
                    log.IpAddress,
                    log.EntityType,
                    log.EntityId
                }).ToList();

                // An empty page reports zero totals, even when it is empty only because PageNumber
                // is past the last page.
                if (!result.Any())
                {
                    response.StatusCode = StatusCodes.Status200OK;
                    response.Message = "No audit logs found.";
                    response.Data = new
                    {
                        data = result,
                        pageNumber = filter.PageNumber,
                        pageSize = filter.PageSize,
                        totalCount = 0,
                        totalPages = 0,
                        hasPreviousPage = false,
                        hasNextPage = false
                    };
                    return response;
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Audit logs fetched successfully.";
                response.Data = new
                {
                    data = result,
                    pageNumber = filter.PageNumber,
                    pageSize = filter.PageSize,
                    totalCount = totalCount,
                    totalPages = totalPages,
                    hasPreviousPage = hasPreviousPage,
                    hasNextPage = hasNextPage
                };

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = StatusCodes.Status500InternalServerError;
                // Prefers the inner exception's message, which usually carries the database error
                // text.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
