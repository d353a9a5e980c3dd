/*
 * Computes team dashboard figures: the average first-response and resolution time of a team's
 * deals over a date window, and the list of a team's users. The time method picks the acting user
 * from the JWT or from its argument, builds the window from a named filter or explicit dates,
 * loads the team's deal links with their deals, and then filters and averages them in memory. Both
 * methods catch any exception and return it as a 500 ResponseType instead of throwing.
 */
using AutoMapper;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using obnora.DTO;
using obnora.DTO.Dashboard;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// Aliases the context and token fields so the methods below can read them as _context and
        /// _jwt.
        /// </summary>
        private Configurations.DatabaseContext _context => _dbContext;
        private Utils.TokenClaims.IJwtToken _jwt => _jwtToken;

        public async Task<ResponseType> GetTeamAverageResponseAndResolutionTimeAsync(
            DashboardResolutionTimeRequest dto,
            Guid userId,
            bool isExportingReportData = false
        )
        {
            var response = new ResponseType();
            try
            {
                // For exports, the passed userId and a fixed timezone are used. Otherwise both are
                // read from the current JWT, and the userId argument is ignored.
                var tmz = "America/Los_Angeles";
                Guid auth_user_id = userId;
                if (!isExportingReportData)
                {
                    tmz = _jwt.ExtractTimezone();
                    auth_user_id = _jwt.ExtractUserId();
                }

                var parentId = await GetParentIdAsync(auth_user_id);
                Guid guid = parentId;

                var visibilityHelper = new GetVisibilityLevel(_context);
                var visibilityLevel = await visibilityHelper.GetVisibilityAsync(auth_user_id, "Dashboard");

                var startDate = DateTime.MinValue;
                var endDate = DateTime.MinValue;
                var prevStartDate = DateTime.MinValue;
                var prevEndDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    (startDate, endDate, prevStartDate, prevEndDate) = GetFilteredDates(
                        dto.FilterBy,
                        isExportingReportData
                    );
                }

                // This runs after the FilterBy branch, so when both are given, explicit start and
                // end dates replace the filter's window.
                if (dto.StartDate != null && dto.EndDate != null)
                {
                    var customStartDate = new DateTime(
                        dto.StartDate.Value.Year,
                        dto.StartDate.Value.Month,
                        dto.StartDate.Value.Day,
                        0,
                        0,
                        0
                    );
                    // Makes the end date inclusive by moving it to the last tick of that day, so
                    // an end on day D becomes D 23:59:59.9999999.
                    var customEndDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    startDate = customStartDate;
                    endDate = customEndDate;

                    (prevStartDate, prevEndDate) = GetPreviousPeriod(startDate, endDate);
                }

                // Guid.Parse throws on a malformed TeamId, and that lands in the catch as a 500.
                // All links for the team are loaded, and the date filtering happens in memory
                // afterwards.
                var query = await _context.DealTeams
                .Include(query => query.Deal)
                .Where(query => query.TeamId == Guid.Parse(dto.TeamId))
                .ToListAsync();

                // Only closed deals whose CreatedAt, not TicketCreatedAt, lies in the window count
                // towards resolution time.
                var deal = query
                .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt != null &&
                TimeRange.IsWithinDateRange(
                    query.CreatedAt,
                    startDate,
                    endDate
                    )
                )
                .ToList();

                var responseTime = "00:00";
                var resolutionTime = "00:00";

                if (deal.Count > 0)
                {
                    // Deals lacking TicketCreatedAt are dropped here, and DefaultIfEmpty(0) keeps
                    // Average from throwing if none remain, giving zero.
                    var average = deal
                        .Where(ticket => ticket.TicketCreatedAt != null && ticket.TicketClosedAt != null)
                        .Select(ticket => (ticket.TicketClosedAt!.Value - ticket.TicketCreatedAt!.Value).TotalMinutes)
                        .DefaultIfEmpty(0)
                        .Average();
                    var resolutionSpan = TimeSpan.FromMinutes(average);
                    // Total hours are printed uncapped, so 1530 minutes becomes 25:30:00.
                    resolutionTime = $"{(int)resolutionSpan.TotalHours:00}:{resolutionSpan.Minutes:00}:{resolutionSpan.Seconds:00}";
                }

                // Responded deals are picked by the same CreatedAt window, and they must have a
                // TicketCreatedAt so the subtraction below has a start point.
                var responded = query
                    .Select(query => query.Deal)
                    .Where(query => query.IsResponded && query.TicketCreatedAt != null &&
                    TimeRange.IsWithinDateRange(
                        query.CreatedAt,
                        startDate,
                        endDate
                        )
                    )
                    .ToList();
                if (responded.Count > 0)
                {
                    var average = responded
                        .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime != null)
                        .Select(ticket => (ticket.FirstResponseTime!.Value - ticket.TicketCreatedAt!.Value).TotalMinutes)
                        .DefaultIfEmpty(0)
                        .Average();
                    // The hh format shows only the hours part below a day, so 1530 minutes prints
                    // as 01:30:00.
                    responseTime = TimeSpan.FromMinutes(average).ToString(@"hh\:mm\:ss");
                }

                response.StatusCode = 200;
                response.Message = "Average response & resolution time fetched successfully.";
                response.Data = new TeamAverageResolutionResponse()
                {
                    AverageResponseTime = responseTime,
                    AverageResolutionTime = resolutionTime,
                };

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // The inner exception's message is preferred when there is one, which often
                // carries the database error.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }


        public async Task<ResponseType> GetTeamUsersAsync(string teamId)
        {
            var response = new ResponseType();
            try
            {
                // Loads the team together with its user links and each linked user in one query.
                // An invalid teamId throws and becomes a 500.
                var team = await _context.Teams
                    .Include(query => query.UserTeams)
                    .ThenInclude(query => query.User)
                    .FirstOrDefaultAsync(query => query.Id == Guid.Parse(teamId));

                if (team == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Team not found";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Team and users fetched successfully.";
                // Links whose User did not load are skipped, so the list can be shorter than the
                // team's link count.
                response.Data = team.UserTeams!
                    .Where(query => query.User != null)
                    .Select(query => new DashboardTeamUserResponse
                    {
                        UserId = query.UserId,
                        Name = query.User!.Name,
                        Email = query.User.Email,
                        Designation = query.User.Designation
                    })
                    .ToList();

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // Unlike the time method, this returns only the outer exception message.
                response.Message = ex.Message;
                return response;
            }
        }


    }
}
