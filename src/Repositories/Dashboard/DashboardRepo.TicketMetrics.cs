/*
 * Computes the dashboard's ticket metric list: sixteen named counts covering totals, open, on
 * hold, escalated, overdue, not overdue and closed tickets, with priority splits.
 * CountDealsAndActivities takes the caller and time zone from the JWT, or, when exporting, from
 * the userId argument with a fixed Los Angeles zone. It converts the range to UTC, builds one deal
 * query scoped by visibility and pipeline, and runs a separate count for each metric. If no
 * pipelines are given, or no scoped deal was created or updated in the range, every count is zero.
 */
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Dashboard;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.TokenClaims;
using obnora.Models;
using Hangfire;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo: IDashboardRepo
    {
        /// <summary>
        /// Resolves the account owner id for a user through the _getParent helper.
        /// </summary>
        private Task<Guid> GetParentIdAsync(Guid userId) => _getParent.GetParentIdAsync(userId);

        /// <summary>
        /// startDate and endDate arrive in the caller's regional clock and are converted to UTC
        /// before any comparison. pipelineIds hold Guid strings, and a malformed one makes
        /// Guid.Parse throw FormatException.
        /// </summary>
        private async Task<List<TicketMetric>> CountDealsAndActivities(DateTime startDate, DateTime endDate, List<string>? pipelineIds, Guid userId, bool isExportingReportData = false)
        {
            string userTimezone = "America/Los_Angeles";
            var authUserId = userId;
            // Only interactive calls read the zone and user id from the token. Exports keep the
            // Los Angeles zone and the supplied userId.
            if (isExportingReportData == false)
            {
                userTimezone = _jwtToken.ExtractTimezone();
                authUserId = _jwtToken.ExtractUserId();

            }
            var parentId = await GetParentIdAsync(authUserId);
            var getVisibilityLevel = new GetVisibilityLevel(_dbContext);
            var visibilityLevel = await getVisibilityLevel.GetVisibilityAsync(authUserId, "Dashboard");

            startDate = _timezoneHelper.ConvertToUtc(startDate, userTimezone!);
            endDate = _timezoneHelper.ConvertToUtc(endDate, userTimezone!);

            IQueryable<Deal> query = _dbContext.Deals
                 .Include(d => d.Board)
                 .AsQueryable();
            // An absent or empty pipeline list returns all sixteen metrics at zero before any deal
            // is queried.
            if (pipelineIds == null || !pipelineIds.Any())
            {
                return new List<TicketMetric>
                {
                    new TicketMetric { Name = "Total Tickets", Count = 0 },
                    new TicketMetric { Name = "Open Tickets", Count = 0 },
                    new TicketMetric { Name = "On Hold Tickets", Count = 0 },
                    new TicketMetric { Name = "Escalated Tickets", Count = 0 },
                    new TicketMetric { Name = "Total Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "High Priority Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Medium Priority Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Low Priority Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Total Not Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "High Priority Not Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Medium Priority Not Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Low Priority Not Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Total Closed Tickets", Count = 0 },
                    new TicketMetric { Name = "High Priority Closed Tickets", Count = 0 },
                    new TicketMetric { Name = "Medium Priority Closed Tickets", Count = 0 },
                    new TicketMetric { Name = "Low Priority Closed Tickets", Count = 0 },
                };
            }
            // Owners and All-visibility users count every deal under the parent id. Team
            // visibility counts deals on the caller's teams or with the caller as a direct user.
            // Everyone else counts only deals that list them as a direct user.
            if (parentId == authUserId || visibilityLevel == VisibilityLevel.All)
            {
                query = query.Include(d => d.DealTeams)
                             .ThenInclude(dt => dt.Team)
                             .Include(d => d.DealUsers)
                             .ThenInclude(du => du.User)
                             .Where(d => d.UserId == parentId);
            }
            else if (visibilityLevel == VisibilityLevel.Team)
            {
                // The caller's team ids are loaded first, so the deal filter tests membership
                // against a fixed list.
                var TeamIds = await _dbContext.UserTeams
                    .Where(x => x.UserId == authUserId)
                    .Select(x => x.TeamId)
                    .ToListAsync();
                query = query.Include(d => d.DealTeams)
                    .ThenInclude(dt => dt.Team)
                    .Where(d => d.DealTeams.Any(dt => TeamIds.Contains(dt.TeamId)) || d.DealUsers.Any(du => du.UserId == authUserId));
            }
            else
            {

                query = query.Include(d => d.DealUsers)
                    .ThenInclude(du => du.User)
                    .Where(d => d.DealUsers.Any(du => du.UserId == authUserId));
            }
            // The early return guarantees a non-empty list here; this restricts deals to boards in
            // the chosen pipelines.
            if (pipelineIds!=null && pipelineIds.Any())
            {
                var pipelineGuidIds = pipelineIds.Select(id => Guid.Parse(id)).ToList();
                query = query.Where(d => pipelineGuidIds.Contains(d.Board.PipelineId));
            }
            // This is the set of deals created or updated in range. It drives the Open, On Hold,
            // Escalated and Closed counts. Total, Overdue and Not Overdue run on the full scoped
            // query with their own date tests.
            var queryForClosedTickets = query.Where(d=>(d.CreatedAt >=startDate && d.CreatedAt <= endDate)|| (d.UpdatedAt>=startDate && d.UpdatedAt <= endDate));
          
            // Any() runs a query. If nothing was created or updated in range, zeros are returned
            // even when an overdue due time falls in range.
            if (!queryForClosedTickets.Any())
            {
                return new List<TicketMetric>
                {
                    new TicketMetric { Name = "Total Tickets", Count = 0 },
                    new TicketMetric { Name = "Open Tickets", Count = 0 },
                    new TicketMetric { Name = "On Hold Tickets", Count = 0 },
                    new TicketMetric { Name = "Escalated Tickets", Count = 0 },
                    new TicketMetric { Name = "Total Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "High Priority Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Medium Priority Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Low Priority Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Total Not Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "High Priority Not Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Medium Priority Not Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Low Priority Not Overdue Tickets", Count = 0 },
                    new TicketMetric { Name = "Total Closed Tickets", Count = 0 },
                    new TicketMetric { Name = "High Priority Closed Tickets", Count = 0 },
                    new TicketMetric { Name = "Medium Priority Closed Tickets", Count = 0 },
                    new TicketMetric { Name = "Low Priority Closed Tickets", Count = 0 },
                };
            }
            // Open counts any board not named Closed, and Total counts deals created in range.
            // Overdue means the board is not Closed, ExpectedTime is above zero, more than
            // ExpectedTime hours have passed since CreatedAt, and the due time (CreatedAt plus
            // ExpectedTime) falls in range. For example, a deal created at 10:00 with 24 hours is
            // due at 10:00 the next day. In the Not Overdue tests && binds tighter than ||, so
            // ExpectedTime 0 counts regardless of dates. Elapsed hours exactly equal to
            // ExpectedTime fall in neither group.
            return new List<TicketMetric>
            {
                 new TicketMetric { Name = "Total Tickets", Count = query.Count(d=>(d.CreatedAt >=startDate && d.CreatedAt <= endDate)) },
                new TicketMetric { Name = "Open Tickets", Count = queryForClosedTickets.Count(od=>od.Board.Name!= "Closed") },
                new TicketMetric { Name = "On Hold Tickets", Count =queryForClosedTickets.Count(wd=>wd.Board.Name =="On Hold") },
                new TicketMetric { Name = "Escalated Tickets", Count =queryForClosedTickets.Count(wd=>wd.Board.Name =="Escalated") },
                new TicketMetric { Name = "Total Overdue Tickets", Count = query.Count(wd=>wd.Board.Name!="Closed" && wd.Board.ExpectedTime>0 && ((DateTime.UtcNow - wd.CreatedAt).TotalHours)>wd.Board.ExpectedTime && ((wd.CreatedAt.AddHours(wd.Board.ExpectedTime))>=startDate &&(wd.CreatedAt.AddHours(wd.Board.ExpectedTime))<= endDate)) },
                new TicketMetric { Name = "High Priority Overdue Tickets", Count = query.Count(wd=>wd.Board.Name!="Closed" && wd.Board.ExpectedTime>0 && ((DateTime.UtcNow - wd.CreatedAt).TotalHours)>wd.Board.ExpectedTime &&((wd.CreatedAt.AddHours(wd.Board.ExpectedTime))>=startDate &&(wd.CreatedAt.AddHours(wd.Board.ExpectedTime))<= endDate)&& wd.TicketPriority==TicketPriorityStatusEnum.High) },
                new TicketMetric { Name = "Medium Priority Overdue Tickets", Count = query.Count(wd=>wd.Board.Name!="Closed" && wd.Board.ExpectedTime>0 && ((DateTime.UtcNow - wd.CreatedAt).TotalHours)>wd.Board.ExpectedTime &&((wd.CreatedAt.AddHours(wd.Board.ExpectedTime))>=startDate &&(wd.CreatedAt.AddHours(wd.Board.ExpectedTime))<= endDate)&& wd.TicketPriority==TicketPriorityStatusEnum.Medium) },
                new TicketMetric { Name = "Low Priority Overdue Tickets", Count = query.Count(wd=>wd.Board.Name!="Closed" && wd.Board.ExpectedTime>0 && ((DateTime.UtcNow - wd.CreatedAt).TotalHours)>wd.Board.ExpectedTime &&((wd.CreatedAt.AddHours(wd.Board.ExpectedTime))>=startDate &&(wd.CreatedAt.AddHours(wd.Board.ExpectedTime))<= endDate)&& wd.TicketPriority==TicketPriorityStatusEnum.Low) },
                new TicketMetric { Name = "Total Not Overdue Tickets", Count = query.Count(wd=>wd.Board.Name!="Closed" &&(wd.Board.ExpectedTime==0 || wd.Board.ExpectedTime>0 &&(((DateTime.UtcNow - wd.CreatedAt).TotalHours)<wd.Board.ExpectedTime) && ((wd.CreatedAt.AddHours(wd.Board.ExpectedTime))>=startDate &&(wd.CreatedAt.AddHours(wd.Board.ExpectedTime))<= endDate))) },
                new TicketMetric { Name = "High Priority Not Overdue Tickets", Count = query.Count(wd=> wd.Board.Name!="Closed" &&(wd.Board.ExpectedTime==0 || wd.Board.ExpectedTime>0 &&(((DateTime.UtcNow - wd.CreatedAt).TotalHours)<wd.Board.ExpectedTime) && ((wd.CreatedAt.AddHours(wd.Board.ExpectedTime))>=startDate &&(wd.CreatedAt.AddHours(wd.Board.ExpectedTime))<= endDate)) && wd.TicketPriority==TicketPriorityStatusEnum.High) },
                new TicketMetric { Name = "Medium Priority Not Overdue Tickets", Count = query.Count(wd=>wd.Board.Name!="Closed" &&(wd.Board.ExpectedTime==0 || wd.Board.ExpectedTime>0 && (((DateTime.UtcNow - wd.CreatedAt).TotalHours)<wd.Board.ExpectedTime) &&((wd.CreatedAt.AddHours(wd.Board.ExpectedTime))>=startDate &&(wd.CreatedAt.AddHours(wd.Board.ExpectedTime))<= endDate)) &&wd.TicketPriority==TicketPriorityStatusEnum.Medium) },
                new TicketMetric { Name = "Low Priority Not Overdue Tickets", Count = query.Count(wd=> wd.Board.Name!="Closed" &&(wd.Board.ExpectedTime==0 || wd.Board.ExpectedTime>0 && (((DateTime.UtcNow - wd.CreatedAt).TotalHours)<wd.Board.ExpectedTime) &&((wd.CreatedAt.AddHours(wd.Board.ExpectedTime))>=startDate &&(wd.CreatedAt.AddHours(wd.Board.ExpectedTime))<= endDate)) &&wd.TicketPriority==TicketPriorityStatusEnum.Low) },
                new TicketMetric { Name = "Total Closed Tickets", Count = queryForClosedTickets.Count(wd=>wd.Board.Name =="Closed") },
                new TicketMetric { Name = "High Priority Closed Tickets", Count = queryForClosedTickets.Count(wd=> wd.Board.Name =="Closed" && wd.TicketPriority==TicketPriorityStatusEnum.High) },
                new TicketMetric { Name = "Medium Priority Closed Tickets", Count = queryForClosedTickets.Count(wd=> wd.Board.Name =="Closed" && wd.TicketPriority==TicketPriorityStatusEnum.Medium) },
                new TicketMetric { Name = "Low Priority Closed Tickets", Count = queryForClosedTickets.Count(wd=>wd.Board.Name =="Closed" && wd.TicketPriority==TicketPriorityStatusEnum.Low) },
            };
        }
    }
}
