/*
 * Builds the per-user deal breakdown for the dashboard and provides helpers that frame dashboard
 * periods and label date buckets. GetDealsByUser loads deals according to the caller's account and
 * visibility level. It then narrows them in memory to a date window and an optional user or team
 * id. Each deal is fanned out to every user linked to it directly or through a team, and deals are
 * counted per board name for each user. GetFilteredDates turns a filter choice into a current and
 * a previous date range, and FormatDateForGrouping picks a label format from that filter or from a
 * numeric duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Dashboard;
using Microsoft.EntityFrameworkCore;
using obnora.Models;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.Enums.Dashboard;
using obnora.Utils.Enums.RoleEnums;
using obnora.Utils.Helper;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// Read-only aliases over the _jwtToken, _getParent and _timezoneHelper fields; each access
        /// reads the field's current value.
        /// </summary>
        private Utils.TokenClaims.IJwtToken _JwtToken => _jwtToken;
        private IExtractParentId _extractParentId => _getParent;
        private ITimezoneHelper _timezoneService => _timezoneHelper;

        /// <summary>
        /// Returns one DealsByUserResponseDto per user tied to at least one matching deal.
        /// startDate and endDate are compared directly with CreatedAt and UpdatedAt, so they must
        /// use the same clock as those columns. A non-empty userTeamId must parse as a Guid, or
        /// Guid.Parse throws FormatException.
        /// </summary>
        private async Task<List<DealsByUserResponseDto>> GetDealsByUser(DateTime startDate, DateTime endDate, string userTeamId)
        {
            var userTimezone = _JwtToken.ExtractTimezone();
            var userDateFormat = _JwtToken.ExtractDateFormat();
            var authUserId = _JwtToken.ExtractUserId();

            var parentId = await _extractParentId.GetParentIdAsync(authUserId);

            var getVisibility = new GetVisibilityLevel(_context);
            var visibilityLevel = await getVisibility.GetVisibilityAsync(authUserId, "Dashboard");

            List<Models.Deal> allDeals = new List<Models.Deal>();

            // The caller is the account owner when the parent id equals their own id. Owners and
            // users with All visibility on the Dashboard area see every deal whose UserId is the
            // parent id, and only this branch also loads the deal's User.
            if (parentId == authUserId || visibilityLevel == VisibilityLevel.All)
            {
                // If the user is a parent user, fetch all deals
                allDeals = await _context.Deals
                       .AsNoTracking()
                       .Include(d => d.DealTeams)
                           .ThenInclude(d => d.Team)
                               .ThenInclude(d => d.UserTeams)
                       .Include(d => d.DealUsers)
                       .Include(d => d.Board)
                       .Include(d => d.User)
                       .Where(d => d.UserId == parentId)
                       .ToListAsync();
            }
            else
            {
                // With Team visibility, a deal qualifies if any of its teams is one of the
                // caller's teams, or if the caller is a direct deal user.
                if (visibilityLevel == VisibilityLevel.Team)
                {
                    // If the user is a team user, fetch all member IDs and their associated deals
                    var TeamIds = await _context.UserTeams
                        .Where(x => x.UserId == authUserId)
                        .Select(x => x.TeamId)
                        .ToListAsync();

                    allDeals = await _context.Deals
                        .AsNoTracking()
                        .Include(d => d.DealTeams)
                            .ThenInclude(d => d.Team)
                                .ThenInclude(d => d.UserTeams)
                        .Include(d => d.DealUsers)
                        .Include(d => d.Board)
                        .Where(d => d.DealTeams.Any(dt => TeamIds.Contains(dt.TeamId)) || d.DealUsers.Any(du => du.UserId == authUserId))
                        .ToListAsync();
                }
                else
                {
                    // If the user is neither a parent nor a team user, fetch only their own deals
                    allDeals = await _context.Deals
                        .AsNoTracking()
                        .Include(d => d.DealTeams)
                            .ThenInclude(d => d.Team)
                                .ThenInclude(d => d.UserTeams)
                        .Include(d => d.DealUsers)
                        .Include(d => d.Board)
                        .Where(d => d.DealUsers.Any(dt => dt.UserId == authUserId))
                        .ToListAsync();
                }
            }

            // Filter deals by date range
            var filtered_deals = allDeals.Where(d => (d.CreatedAt >= startDate && d.CreatedAt <= endDate) || (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate)).ToList();

            // Apply userTeamId filtering
            if (!string.IsNullOrEmpty(userTeamId))
            {
                // The same id is tried both as a direct deal user and as a team; a deal is kept if
                // either matches.
                filtered_deals = filtered_deals.Where(d => d.DealUsers.Any(du => du.UserId == Guid.Parse(userTeamId)) || d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(userTeamId)))
                       .ToList();
            }

            // Each deal expands into one row per distinct linked user: its direct DealUsers plus
            // every member of every loaded team. For example, a deal with direct user A and team T
            // whose members are A and B yields rows for A and B, so the deal counts once under
            // each.
            var groupedDeals = filtered_deals
         .SelectMany(d =>
         {
             var userIds = new List<Guid>();
             // Add all deal users from DealUsers
             userIds.AddRange(d.DealUsers.Select(du => du.UserId));

             // Add all users from Teams
             userIds.AddRange(
                 d.DealTeams
                     .Where(dt => dt.Team != null)  // Ensure Team is not null
                     .SelectMany(dt => dt.Team.UserTeams)  // Get all users in the team
                     .Select(ut => ut.UserId)  // Select the UserId from UserTeam
             );

             // Apply userTeamId filtering if provided
             if (!string.IsNullOrEmpty(userTeamId))
             {
                 // With an id given, a collected user survives if the deal carries that team,
                 // which keeps all of the deal's users, or if the user is a direct user of the
                 // deal. On a deal matched only through a direct user, team members who are not
                 // direct users drop out.
                 var teamId = Guid.Parse(userTeamId);
                 userIds = userIds.Where(id =>
                     d.DealTeams.Any(dt => dt.Team != null && dt.TeamId == teamId) ||
                     d.DealUsers.Any(du => du.UserId == id))
                     .ToList();
             }


             // Remove duplicate users
             return userIds.Distinct().Select(userId => new
             {
                 d.CreatedAt,
                 Deal = d,
                 UserId = userId
             });
         })
         .GroupBy(x => x.UserId)
         .Select(g => new DealsByUserResponseDto
         {
             UserId = g.Key,
             UserName = _context.Users.FirstOrDefault(u => u.Id == g.Key)?.Name ?? "Unknown",
             Open = g.Count(d => d.Deal.Board.Name == "Open"),
             Closed = g.Count(d => d.Deal.Board.Name == "Closed"),
             InProgress = g.Count(d => d.Deal.Board.Name == "In Progress"),
             OnHold = g.Count(d => d.Deal.Board.Name == "On Hold"),
             Escalated = g.Count(d => d.Deal.Board.Name == "Escalated"),
             TotalTickets = g.Select(x => x.Deal.Id).Distinct().Count()
         })
         .ToList();

            // TotalTickets counts distinct deal ids per user, so deals on boards other than the
            // five named ones appear only there. UserName issues one Users lookup per group and
            // falls back to "Unknown".
            return groupedDeals;
        }

        /// <summary>
        /// With no filter, the duration picks the label: null gives the year, up to 7 the short day
        /// name, up to 31 the day number, up to 365 the short month name, and anything above that
        /// the year. For example, a duration of 20 labels the 14th as "14". With a filter, any
        /// value without a case throws ArgumentException. Names follow the current culture.
        /// </summary>
        private static string FormatDateForGrouping(DateTime date, DashboardFilterBy? filterBy, double? duration)
        {
            if (filterBy == null)
            {

                return duration switch
                {
                    null => date.ToString("yyyy"),
                    <= 7 => date.ToString("ddd"),
                    <= 31 => date.Day.ToString(),
                    <= 365 => date.ToString("MMM"),
                    _ => date.ToString("yyyy")
                };

            }
            else
            {
                return filterBy switch
                {
                    DashboardFilterBy.Today or DashboardFilterBy.Yesterday => date.ToString("dd MMM"),
                    DashboardFilterBy.Week or DashboardFilterBy.LastWeek => date.ToString("ddd"),
                    DashboardFilterBy.Month or DashboardFilterBy.LastMonth => date.Day.ToString(),
                    DashboardFilterBy.Quarter or DashboardFilterBy.LastQuarter => date.ToString("MMM"),
                    _ => throw new ArgumentException("Invalid filter type")
                };
            }
        }

        /// <summary>
        /// Returns the current range and a comparison range as regional dates. A null filter, or a
        /// value without a case, leaves all four values at DateTime.MinValue.
        /// </summary>
        private (DateTime, DateTime, DateTime, DateTime) GetFilteredDates(DashboardFilterBy? filterBy, bool isExportingReportsData = false)
        {
            DateTime StartDate = DateTime.MinValue, EndDate = DateTime.MinValue, PreviousPeriodStart = DateTime.MinValue, PreviousPeriodEnd = DateTime.MinValue;
            // Exports use the Los Angeles calendar date, and interactive calls replace it with the
            // user's regional date. Now is always midnight, so its Hour, Minute and Second read as
            // zero.
            DateTime Now = ExpressTimezone.ExpressTimeZone.UTCToRegionalTime(DateTime.UtcNow, "America/Los_Angeles").Date;

            if (!isExportingReportsData)
            {
                Now = _timezoneService.GetUserRegionalNow().Date;
            }

            if (filterBy != null)
            {
                switch (filterBy)
                {
                    // The range ends one tick before the next midnight. The previous period starts
                    // at the prior day's midnight and lasts one minute.
                    case DashboardFilterBy.Today:
                        StartDate = Now.Date;
                        EndDate = Now.Date.AddDays(1).AddTicks(-1);
                        PreviousPeriodStart = StartDate.AddDays(-1);
                        PreviousPeriodEnd = PreviousPeriodStart.AddMinutes(1);
                        break;
                    case DashboardFilterBy.Yesterday:
                        StartDate = Now.AddDays(-1);
                        EndDate = StartDate.AddDays(1).AddTicks(-1);
                        PreviousPeriodStart = StartDate.AddDays(-1);
                        PreviousPeriodEnd = PreviousPeriodStart.AddMinutes(1);
                        break;
                    // Weeks start on Monday. DayOfWeek counts Sunday as 0, so on a Wednesday (3)
                    // the start is Now minus 2 days. On a Sunday the formula lands on tomorrow,
                    // and the check moves it back 7 days.
                    case DashboardFilterBy.Week:
                        StartDate = Now.AddDays(-(int)Now.DayOfWeek + 1);
                        if (StartDate > Now)
                        {
                            StartDate = StartDate.AddDays(-7);
                        }
                        EndDate = Now.Date.AddDays(1).AddTicks(-1);
                        PreviousPeriodStart = StartDate.AddDays(-7);
                        PreviousPeriodEnd = PreviousPeriodStart.AddDays(7).AddTicks(-1);
                        break;
                    case DashboardFilterBy.LastWeek:
                        // (DayOfWeek + 6) % 7 gives the days since Monday, and subtracting 7 more
                        // reaches the previous week's Monday. On a Sunday this is 6 + 7 = 13 days
                        // back.
                        StartDate = Now.AddDays(-(((int)Now.DayOfWeek + 6) % 7) - 7);
                        EndDate = StartDate.AddDays(7).AddTicks(-1);
                        PreviousPeriodStart = StartDate.AddDays(-7);
                        PreviousPeriodEnd = PreviousPeriodStart.AddDays(7).AddTicks(-1);
                        break;
                    case DashboardFilterBy.Month:
                        // The range starts at midnight on the 1st. The previous period is the
                        // whole prior month and ends one tick before this month's start.
                        StartDate = new DateTime(Now.Year, Now.Month, 1, Now.Hour, Now.Minute, Now.Second);
                        EndDate = Now.Date.AddDays(1).AddTicks(-1);
                        PreviousPeriodStart = StartDate.AddMonths(-1);
                        PreviousPeriodEnd = PreviousPeriodStart.AddMonths(1).AddTicks(-1);
                        break;
                    case DashboardFilterBy.LastMonth:
                        StartDate = new DateTime(Now.Year, Now.Month, 1, Now.Hour, Now.Minute, Now.Second).AddMonths(-1);
                        EndDate = StartDate.AddMonths(1).AddTicks(-1);
                        PreviousPeriodStart = StartDate.AddMonths(-1);
                        PreviousPeriodEnd = PreviousPeriodStart.AddMonths(1).AddTicks(-1);
                        break;
                    case DashboardFilterBy.Quarter:
                        StartDate = GetQuarterStart(Now);
                        EndDate = Now.Date.AddDays(1).AddTicks(-1);
                        PreviousPeriodStart = StartDate.AddMonths(-3);
                        PreviousPeriodEnd = PreviousPeriodStart.AddMonths(3).AddTicks(-1);
                        break;
                    case DashboardFilterBy.LastQuarter:
                        StartDate = GetQuarterStart(Now).AddMonths(-3);
                        EndDate = StartDate.AddMonths(3).AddTicks(-1);
                        PreviousPeriodStart = StartDate.AddMonths(-3);
                        PreviousPeriodEnd = PreviousPeriodStart.AddMonths(3).AddTicks(-1);
                        break;
                }
            }
            return (StartDate, EndDate, PreviousPeriodStart, PreviousPeriodEnd);
        }
    }
}
