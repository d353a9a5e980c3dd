/*
 * Builds the resolution-time list for a user's dashboard. It loads deals created within the
 * requested date range that the given user is linked to, narrows them with each optional filter in
 * the request, and runs the query once. Each remaining deal, newest first, gets a minute value
 * from CalculateResolutionTimeInMinutes and a status label from that value's sign. A deal is kept
 * only if the value falls in the band named by the request's resolution filter. The kept rows are
 * then paged in memory using the class's PageNumber and PageSize.
 */
using obnora.DTO;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;
using System.Data;
using static obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo
    {
        /// <summary>
        /// Both ends of the date range are inclusive, compared directly against TicketCreatedAt.
        /// </summary>
        public async Task<List<UserDashboardResolutionTimeResponse>> GetUserDashboardResolutionTime(
              UserDashboardResolutionTimeRequest dto, Guid authUserId, string timezone)
        {
            // Only deals with a DealUsers row for authUserId are considered; AsNoTracking suits
            // this method because the loaded entities are only read, never saved.
            var query = appDbContext.Deals
                .Include(d => d.Board)
                .Where(d => d.TicketCreatedAt >= dto.StartDate
                    && d.TicketCreatedAt <= dto.EndDate
                    && d.DealUsers.Any(du => du.UserId == authUserId))
                .AsNoTracking()
                .Include(d => d.SupportSlaPolicy);

            // Each clause passes when its request field is null, so a request with no filters
            // keeps every deal from the base query. Priority ids are matched as text against
            // TicketPriorityId.ToString(). ToList sends the combined query to the database once,
            // and everything after it works in memory.
            var filteredQuery = query
                .Where(query =>
                    // SLA Type Filter
                    (dto.SuportSlaType == null ||
                        query.SupportSlaPolicy != null &&
                        query.SupportSlaPolicy.SlaType == dto.SuportSlaType)
                    &&

                    // Status Filter
                    (dto.Status == null ||
                        (dto.Status == "open" && query.TicketClosedAt == null) ||
                        (dto.Status == "closed" && query.TicketClosedAt != null))
                    &&

                    // Medium Filter
                    (dto.Medium == null || query.Medium == dto.Medium)
                    &&

                    // Platform Filter
                    (dto.Platform == null || query.Platform == dto.Platform)
                    &&

                    // Boards Filter (if provided)
                    (dto.BoardIds == null || dto.BoardIds.Contains(query.BoardId))
                    &&

                    // Ticket Priorities Filter (if provided)
                    (dto.TicketPriorityIds == null || dto.TicketPriorityIds.Contains(query.TicketPriorityId.ToString()))
                    &&

                    // Task Status Filter (if tasks exist and TaskStatus is provided)
                    (dto.TaskStatus == null ||
                        (query.Tasks != null && query.Tasks.Any(t => t.Status == dto.TaskStatus)))
                ).ToList();

            if (filteredQuery == null)
                return [];

            List<UserDashboardResolutionTimeResponse> dashboardResolutionTimes = [];

            // Sorting here, before paging, makes each page come out newest first.
            foreach (var deal in filteredQuery.OrderByDescending(d => d.TicketCreatedAt))
            {
                var slaTrackingStatus = "";

                // The sign of this value picks the label below, and its size picks the band tested
                // by the resolution filter.
                double resolutionStatusInMinutes = CalculateResolutionTimeInMinutes(deal.TicketCreatedAt);

                // Example: -15 gives Overdue, 0 gives Due today, and 95 gives On time.
                switch (resolutionStatusInMinutes)
                {
                    case < 0:
                        slaTrackingStatus = "Overdue";
                        break;
                    case 0:
                        slaTrackingStatus = "Due today";
                        break;
                    case > 0:
                        slaTrackingStatus = "On time";
                        break;
                }

                // A deal is added only when the filter name matches and the value lies in that
                // filter's band; a null or unrecognised filter adds nothing, so the result is
                // empty. Bands: at-risk is 80 to 120, within-sla is 0 to 80, breached is below 0,
                // and closing-today is exactly 0. So 80 is kept by both at-risk and within-sla,
                // and 0 by both within-sla and closing-today. Example: 95 is kept only for
                // at-risk.
                switch (dto.ResolutionFilter)
                {
                    // CreatedDate uses the format dddd dd, a weekday name and two-digit day such
                    // as Monday 05. ClosedDate is empty text for an open ticket, because a
                    // nullable with no value prints as an empty string.
                    case "at-risk"
                    when resolutionStatusInMinutes >= 80 && resolutionStatusInMinutes <= 120:
                        dashboardResolutionTimes.Add(new UserDashboardResolutionTimeResponse
                        {
                            CreatedDate = deal.TicketCreatedAt?.ToString("dddd dd"),
                            ResolutionTime = $"{resolutionStatusInMinutes} Minutes",
                            Status = slaTrackingStatus,
                            ClosedDate = deal.TicketClosedAt.ToString()
                        });
                        break;
                    case "breached" when resolutionStatusInMinutes < 0:
                        dashboardResolutionTimes.Add(new UserDashboardResolutionTimeResponse
                        {
                            CreatedDate = deal.TicketCreatedAt?.ToString("dddd dd"),
                            ResolutionTime = $"{resolutionStatusInMinutes} Minutes",
                            Status = slaTrackingStatus,
                            ClosedDate = deal.TicketClosedAt.ToString()
                        });
                        break;
                    case "within-sla"
                    when resolutionStatusInMinutes >= 0 && resolutionStatusInMinutes <= 80:
                        dashboardResolutionTimes.Add(new UserDashboardResolutionTimeResponse
                        {
                            CreatedDate = deal.TicketCreatedAt?.ToString("dddd dd"),
                            ResolutionTime = $"{resolutionStatusInMinutes} Minutes",
                            Status = slaTrackingStatus,
                            ClosedDate = deal.TicketClosedAt.ToString()
                        });
                        break;
                    case "closing-today"
                    when resolutionStatusInMinutes == 0:
                        dashboardResolutionTimes.Add(new UserDashboardResolutionTimeResponse
                        {
                            CreatedDate = deal.TicketCreatedAt?.ToString("dddd dd"),
                            ResolutionTime = $"{resolutionStatusInMinutes} Minutes",
                            Status = slaTrackingStatus,
                            ClosedDate = deal.TicketClosedAt.ToString()
                        });
                        break;
                }
            }

            // Paging uses the class-level PageNumber and PageSize, not the request. Example:
            // PageNumber 2 and PageSize 10 skip 10 rows and return rows 11 to 20, or fewer if the
            // list is shorter.
            List<UserDashboardResolutionTimeResponse> userDashboardResolutionTimeResponses = dashboardResolutionTimes
              .Skip((PageNumber - 1) * PageSize)
              .Take(PageSize)
              .ToList() ?? [];

            return userDashboardResolutionTimeResponses;
        }
    }
}
