/*
 * Counts the visible deals whose first-response moment lies in the current or the previous
 * reporting window, split into breached and not-breached first responses. Both windows come from
 * TimeRange.GetTimeRange, and FirstResponseTimeframeAt places each deal in time.
 */
using obnora.DTO.Dashboard;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;
using static obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo
    {
        /// <summary>
        /// Returns (null, null) when no deal matches. The first returned list carries the
        /// not-breached counts and the second carries the breached counts, each as one item with a
        /// current and a previous value.
        /// </summary>
        public async Task<(List<DashboardKPIDetailDto>? frtResponseTime, List<DashboardKPIDetailDto>? frtResponseBreached)> GetFrtBreachedAsync(
            Guid authUserId, VisibilityLevel visibility,
            List<Guid>? userTeamIds, string userTimezone, RangeType rangeType)
        {
            // A deal is visible when the user is among its users or it is shared with one of
            // userTeamIds. Soft-deleted deals are excluded.
            var deals = await appDbContext.Deals
                .Include(d => d.SupportSlaPolicy)
                    .ThenInclude(ssp => ssp.FirstResponseTimeframeRoGroups)
                .Include(d => d.FirstResponse)
                .Where(d => d.DealUsers.Any(vu => vu.UserId == authUserId) || d.DealTeams.Any(tu => userTeamIds!.Contains(tu.TeamId))
                 )
                .Where(d => d.Deleted == false)
                .ToListAsync();

            if (deals == null || deals.Count == 0)
                return (null, null);

            var (currentStartDate, currentEndDate, previousStartDate, previousEndDate)
                = TimeRange.GetTimeRange(DateTime.Now, rangeType);

            // Counts breached first responses dated inside the current window, inclusive at both
            // ends.
            var responseCount = deals.Count(d =>
            FirstResponseTimeframeAt(d) >= currentStartDate &&
            FirstResponseTimeframeAt(d) <= currentEndDate &&
            d.FirstResponse != null && d.FirstResponse.IsResponseBreached == true);

            var responseBreachedCount = deals.Count(d =>
            FirstResponseTimeframeAt(d) >= previousStartDate &&
            FirstResponseTimeframeAt(d) <= previousEndDate &&
            d.FirstResponse != null && d.FirstResponse.IsResponseBreached == true);

            List<DashboardKPIDetailDto> frtResponseTime = [new DashboardKPIDetailDto
            {
              CurrentValue = responseCount,
              PreviousValue = responseBreachedCount
            }];

            // Not-breached also covers deals with no first response, because a null
            // IsResponseBreached is not equal to true.
            var resolutionCount = deals.Count(d =>
            FirstResponseTimeframeAt(d) >= currentStartDate &&
            FirstResponseTimeframeAt(d) <= currentEndDate &&
            (d.FirstResponse?.IsResponseBreached != true));

            var resolutionBreachedCount = deals.Count(d =>
            FirstResponseTimeframeAt(d) >= previousStartDate &&
            FirstResponseTimeframeAt(d) <= previousEndDate &&
            (d.FirstResponse?.IsResponseBreached != true));

            List<DashboardKPIDetailDto> frtResponseBreached = [new DashboardKPIDetailDto
            {
              CurrentValue = resolutionCount,
              PreviousValue = resolutionBreachedCount
            }];

            return (frtResponseBreached, frtResponseTime);
        }

        /// <summary>
        /// When a first response exists, its UpdatedAt is used, marked as UTC. Otherwise the moment
        /// is CreatedAt plus the smallest FixedHours in minutes: groups of 60 and 120 on a deal
        /// created at 10:00 give 11:00. With no policy or no groups, the result is one day before
        /// DateTime.MaxValue, which lies after every window, so that deal is never counted.
        /// </summary>
        static DateTime FirstResponseTimeframeAt(Deal deal) => deal.FirstResponse?.UpdatedAt != null
        ? DateTime.SpecifyKind(deal.FirstResponse.UpdatedAt, DateTimeKind.Utc)
        : DateTime.SpecifyKind(deal.SupportSlaPolicy?.FirstResponseTimeframeRoGroups?.Any() == true
        ? deal.SupportSlaPolicy.FirstResponseTimeframeRoGroups
        .OrderBy(u => u.FixedHours)
        .Select(u => deal.CreatedAt.AddMinutes(u.FixedHours))
        .First() : DateTime.MaxValue.AddDays(-1), DateTimeKind.Utc);
    }
}
