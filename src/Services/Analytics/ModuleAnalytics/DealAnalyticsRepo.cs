/*
 * Computes deal and activity totals for the signed-in user's account over a date range. The method
 * reads the user's timezone, id, parent account and visibility level. It widens the range to whole
 * local days in UTC and loads that account's deals created or updated in the range, along with
 * their teams, users, board and activities. It then filters that list in memory by visibility
 * level and derives the counts from each remaining deal's board and activities.
 */
using System.Data.Common;
using obnora.Utils.Enums;
using obnora.Utils.Enums.RoleEnums;
using Microsoft.EntityFrameworkCore;
using obnora.Utils;
using obnora.Utils.Helper;
using obnora.Models;
using obnora.DTO.Analytics.Module.Deal;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public partial class DealAnalyticsRepo : IDealAnalyticsRepo
    {
        public async Task<DealsActivitesCountDto> GetDealsActivitesCountAsync(DateTime startDate, DateTime endDate)
        {
            string userTimezone = _claimsService.ExtractTimezone();
            Guid authUserId = _claimsService.ExtractUserId();
            Guid parentId = await new ExtractParentId(_context).GetParentIdAsync(authUserId);

            VisibilityLevel visibilityLevel = await new GetVisibilityLevel(_context).GetVisibilityAsync(authUserId, "Module Based Analytics");

            startDate = _helperRepo.ConvertToUtc(startDate.Date, userTimezone);
            // Adding a day and removing one tick makes the range include the whole end day: an end
            // date of day D becomes D at 23:59:59.9999999 local time before conversion to UTC.
            endDate = _helperRepo.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            var query = _context.Deals.AsNoTracking()
                        .Include(d => d.DealTeams)
                            .Include(d => d.DealUsers)
                            .Include(d => d.Board)
                            .Include(d => d.Activities)
                                .ThenInclude(a => a.ActivityStatus)
                            .Where(d => (d.CreatedAt >= startDate && d.CreatedAt <= endDate) || (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate))
                            .Where(d => d.UserId == parentId);

            // The deals are loaded before the visibility rules, so those filters run in memory on
            // the included navigation data.
            List<Deal> deals = await query.ToListAsync();

            // Account owners and users with All visibility keep every loaded deal.
            if (parentId == authUserId || visibilityLevel == VisibilityLevel.All)
            {
                deals = deals.Where(d => d.UserId == parentId).ToList();
            }
            else if (visibilityLevel == VisibilityLevel.Team)
            {
                var userTeamIds = await _context.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();
                    
                // Team visibility keeps deals whose UserId equals the caller or that are linked to
                // any team the caller belongs to.
                deals = deals.Where(d => d.UserId == authUserId || d.DealTeams.Any(dt => userTeamIds.Contains(dt.TeamId))).ToList();
            }
            else
            {
                // Any other visibility level keeps only deals that list the caller among the
                // deal's users.
                deals = deals.Where(d => d.DealUsers.Any(du => du.UserId == authUserId)).ToList();
            }

            IEnumerable<Activity> activities = deals.SelectMany(d => d.Activities);

            // With no deals left after filtering, all eight counters are returned as zero.
            if (!deals.Any())
            {
                return new DealsActivitesCountDto
                {
                    TotalDeals = 0,
                    WonDeals = 0,
                    LostDeals = 0,
                    Revenue = 0,
                    TotalActivities = 0,
                    DealsWithoutActivities = 0,
                    OverdueActivities = 0,
                    CompletedActivities = 0
                };
            }

            var dealsData = new DealsActivitesCountDto
            {
                TotalDeals = deals.Count(),
                Revenue = deals.Where(od => od.Board.Name == "Won").Sum(d => (double)(d.Amount ?? 0)),
                WonDeals = deals.Count(wd => wd.Board.Name == "Won"),
                LostDeals = deals.Count(ld => ld.Board.Name == "Loss"),
                TotalActivities = deals.Sum(d => d.Activities.Count()),
                DealsWithoutActivities = deals.Count(d => !d.Activities.Any()),
                OverdueActivities = deals.Sum(d =>
                    d.Activities.Count(a => a.Date.Date < DateTime.Today && (a.ActivityStatus == null || a.ActivityStatus.StatusType == ActivityStatusType.Active))),
                CompletedActivities = deals.Sum(d =>
                    d.Activities.Count(a => a.ActivityStatus != null && a.ActivityStatus.StatusType == ActivityStatusType.Closed))
            };

            return dealsData;
        }
    }
}
