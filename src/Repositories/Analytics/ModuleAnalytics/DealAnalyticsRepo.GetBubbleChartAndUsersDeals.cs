/*
 * Builds bubble-chart points and per-user deal lists for deals created or updated within a local
 * date range, limited by what the caller may see. It reads the caller's timezone, user id, parent
 * id and visibility level, then turns the range into UTC. It loads matching deals with their
 * direct users and their teams' members, and narrows them by visibility. Each distinct user linked
 * to the remaining deals then gets one bubble and one detail entry.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using obnora.DTO.Analytics.ModuleAnalytics.Deal;
using obnora.Services;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Models;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public partial class DealAnalyticsRepo : IDealAnalyticsRepo
    {
        public async Task<(List<BubbleChartDto>, List<UserDealDetailsDto>)> GetBubbleChartAndUsersDealsAsync(DateTime startDate, DateTime endDate)
        {
            string timeZone = _claimsService.ExtractTimezone();
            Guid authUserId = _claimsService.ExtractUserId();
            Guid parentId = await new ExtractParentId(_context).GetParentIdAsync(authUserId);
            VisibilityLevel visebilityLevel = await new GetVisibilityLevel(_context).GetVisibilityAsync(authUserId, "Module Based Analytics");

            // Convert to UTC
            startDate = _timeZoneService.ConvertToUtc(startDate.Date, timeZone);
            // The end becomes the last tick of the end day before conversion, so deals from
            // anywhere in that local day are included.
            endDate = _timeZoneService.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), timeZone);

            // Because && binds tighter than ||, a deal matches if either its creation time or its
            // update time falls in the range.
            var deals = await _context.Deals
                 .AsNoTracking()
                 .Include(d => d.DealUsers)
                     .ThenInclude(du => du.User)
                 .Include(d => d.DealTeams)
                     .ThenInclude(d => d.Team)
                     .ThenInclude(t => t.UserTeams)
                     .ThenInclude(ut => ut.User)
                 .Where(d => (d.CreatedAt >= startDate)
                      && (d.CreatedAt <= endDate)
                      ||
                      (d.UpdatedAt >= startDate)
                      && (d.UpdatedAt <= endDate))
                 .ToListAsync();

            if (parentId == authUserId || visebilityLevel == VisibilityLevel.All)
            {
                // Full visibility: keep every deal of the account in the date range
                deals = deals.Where(d => d.UserId == parentId).ToList();
            }
            else if (visebilityLevel == VisibilityLevel.Team)
            {
                // Team visibility keeps deals linked to any team the caller belongs to.
                var userTeamIds = await _context.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();
                deals = deals.Where(d => d.DealTeams.Any(dt => userTeamIds.Contains(dt.TeamId))).ToList();
            }
            else
            {
                // Otherwise a deal stays only if the caller is assigned to it directly or through
                // one of its teams.
                deals = deals.Where(d =>
                    d.DealUsers.Any(du => du.UserId == authUserId) ||
                    d.DealTeams.Any(dt => dt.Team.UserTeams.Any(ut => ut.UserId == authUserId))
                ).ToList();
            }

            // Direct and team users are merged, and grouping on Id keeps one entry per user id
            // even when that user was loaded as separate objects.
            var users = deals
                        .SelectMany(d => d.DealUsers.Select(du => du.User))
                        .Union(deals.SelectMany(d => d.DealTeams.SelectMany(dt => dt.Team.UserTeams.Select(ut => ut.User))))
                        .GroupBy(u => u.Id).Select(g => g.First())
                        .ToList();


            var random = new Random();

            var bubbles = new List<BubbleChartDto>();
            var userDetails = new List<UserDealDetailsDto>();

            foreach (var user in users)
            {
                // A deal counts for every user tied to it, so one deal can appear under several
                // users.
                var userDeals = deals
                    .Where(d => d.DealUsers.Any(du => du.UserId == user.Id) ||
                                d.DealTeams.Any(dt => dt.Team.UserTeams.Any(ut => ut.UserId == user.Id)))
                    .ToList();

                // y is random in 1–9. The color is a random 24-bit value padded to six hex digits,
                // so 0xFF gives "#0000FF".
                bubbles.Add(new BubbleChartDto
                {
                    x = user.Name,
                    y = random.Next(1, 10),
                    z = userDeals.Count,
                    color = string.Format("#{0:X6}", random.Next(0x1000000))
                });

                userDetails.Add(new UserDealDetailsDto
                {
                    Name = user.Name,
                    DealsCount = userDeals.Count,
                    Deals = userDeals.Select(d => new DealDto { Name = d.Name }).ToList()
                });
            }

            // Both lists follow the order of users, so matching indexes refer to the same person.
            return (bubbles, userDetails);
        }
    }
}
