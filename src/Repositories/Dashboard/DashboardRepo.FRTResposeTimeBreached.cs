/*
 * Gives two views of breached first responses on the deals a user can see.
 * GetFrtResponseTimeBreached counts them for the current and previous windows, and
 * GetFrtResponseTimeBreachedData returns one page of them with the total. Deals must be undeleted
 * and linked to the user or to one of userTeamIds, and are loaded with the first response and the
 * resolution timeframe groups. FirstResponseAt gives the moment each count tests against the
 * windows.
 */
using obnora.DTO;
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
        /// Returns null when no deal is visible. Otherwise it returns one DTO whose two values
        /// count breached deals in each window, with both bounds inclusive.
        /// </summary>
        public async Task<DashboardKPIDetailDto?> GetFrtResponseTimeBreached(
            Guid authUserId, VisibilityLevel visibilityLevel,
            List<Guid>? userTeamIds, string userTimezone, RangeType rangeType)
        {
            var deals = await appDbContext.Deals
                .Include(d => d.SupportSlaPolicy)
                    .ThenInclude(ssp => ssp.ResolutionTimeFrameroups)
                .Include(d => d.FirstResponse)
                .Where(d => d.DealUsers.Any(vu => vu.UserId == authUserId) || d.DealTeams.Any(tu => userTeamIds!.Contains(tu.TeamId))
                 )
                .Where(d => d.Deleted == false)
                .ToListAsync();

            if (deals == null || deals.Count == 0)
                return null;

            var (currentStartDate, currentEndDate, previousStartDate, previousEndDate)
                = TimeRange.GetTimeRange(DateTime.Now, rangeType);

            // The null and breach checks come before the date tests, so in these counts
            // FirstResponseAt only receives deals that have a first response.
            var responseCount = deals.Count(d =>
            d.FirstResponse != null && d.FirstResponse.IsResponseBreached == true &&
            FirstResponseAt(d) >= currentStartDate &&
            FirstResponseAt(d) <= currentEndDate);

            var responseBreachedCount = deals.Count(d =>
            d.FirstResponse != null && d.FirstResponse.IsResponseBreached == true &&
            FirstResponseAt(d) >= previousStartDate &&
            FirstResponseAt(d) <= previousEndDate);

            return new DashboardKPIDetailDto
            {
                CurrentValue = responseCount,
                PreviousValue = responseBreachedCount
            };
        }

        public async Task<(List<Deal>, int)?> GetFrtResponseTimeBreachedData(
            Guid authUserId, VisibilityLevel visibilityLevel,
            List<Guid>? userTeamIds, RangeType rangeType, PaginationFilter paginationFilter)
        {
            // AsNoTracking keeps the returned deals detached from the context, so edits made to
            // them are not saved by a later SaveChanges.
            var dealQuery = appDbContext.Deals
                .AsNoTracking()
                .Include(d => d.SupportSlaPolicy)
                    .ThenInclude(ssp => ssp.ResolutionTimeFrameroups)
                .Include(d => d.FirstResponse)
                .Where(d => d.DealUsers.Any(vu => vu.UserId == authUserId) || d.DealTeams.Any(tu => userTeamIds!.Contains(tu.TeamId))
                 )
                  .Where(d => d.Deleted == false);

            // The breach filter runs in memory after every visible deal has been read.
            var deals = dealQuery
                .AsEnumerable()
                .Where(d => d.FirstResponse != null && d.FirstResponse.IsResponseBreached == true)
                .ToList();

            // Returns null instead of an empty page when no breached deal exists.
            if (deals == null || deals.Count == 0)
                return null;

            // The total is taken before paging, so it covers every breached deal, not just this
            // page.
            var totalRows = deals.Count();

            // Sorts newest CreatedAt first, then skips (PageNumber - 1) * PageSize deals. Page 1
            // with size 20 returns the first 20.
            var dto = deals
              .OrderByDescending(d => d.CreatedAt)
              .Skip((paginationFilter.PageNumber - 1) * paginationFilter.PageSize)
              .Take(paginationFilter.PageSize)
              .ToList();

            return (dto, totalRows);
        }

        /// <summary>
        /// Uses the first response's UpdatedAt as UTC. Otherwise it uses CreatedAt plus the
        /// smallest resolution group Value in minutes, where First requires at least one group.
        /// </summary>
        static DateTime FirstResponseAt(Deal deal) => deal.FirstResponse.UpdatedAt != null
            ? DateTime.SpecifyKind(deal.FirstResponse.UpdatedAt, DateTimeKind.Utc)
            : DateTime.SpecifyKind(deal.SupportSlaPolicy.ResolutionTimeFrameroups
            .OrderBy(u => u.Value)
            .Select(u => deal.CreatedAt.AddMinutes(u.Value))
            .First(), DateTimeKind.Utc);
    }
}
