/*
 * Computes each agent's average first-response time and average ticket-resolution time for one
 * team over a chosen date window, returning the results wrapped in a ResponseType. The caller's
 * identity comes from the JWT unless the call is for a report export. The window comes from a
 * FilterBy preset or from explicit start and end dates. Tickets are reached through each user's
 * DealUsers rows. Averages are taken in minutes and formatted as hours:minutes strings. Any
 * exception is turned into a 500 response instead of propagating.
 */
using obnora.DTO;
using obnora.DTO.Dashboard;
using obnora.Models;
using obnora.Utils.Enums.Dashboard;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// Alias over the injected database context, used by every query here and handed to
        /// GetVisibilityLevel.
        /// </summary>
        private Configurations.DatabaseContext context => _dbContext;

        #region Get User Dashboard Resolution Time
        public async Task<ResponseType> GetUserAverageResponseAndResolutionTimeAsync(UserDashboardResolutionTimeRequest dto, Guid userId, bool isExportingReportData = false)
        {
            ResponseType response = new ResponseType();

            try
            {
                // Exports run without a request token, so they use the passed userId and this
                // fixed timezone. Otherwise both come from the caller's JWT and the userId
                // argument is not used.
                string timezone = "America/Los_Angeles";
                Guid currentUserId = userId;
                if (!isExportingReportData)
                {
                    timezone = this._jwtToken.ExtractTimezone();
                    currentUserId = this._jwtToken.ExtractUserId();
                }

                var parentId = await this.GetParentIdAsync(currentUserId);
                var roleVisibilityHelper = new GetVisibilityLevel(context);
                var visibilityLevel = await roleVisibilityHelper.GetVisibilityAsync(currentUserId, "Dashboard");
                // Guid.Parse throws FormatException on a malformed TeamId, and the catch below
                // turns that into a 500 rather than a 404.
                var teams = await this.context.Teams.Where(query => query.Id == Guid.Parse(dto.TeamId)).FirstOrDefaultAsync();
                
                if (teams == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such team found against the provided team id. Please provide a valid team id.";
                    return response;
                }

                // If neither FilterBy nor both explicit dates are supplied, these stay at
                // MinValue, so no ticket falls in the MinValue..MinValue window and every average
                // stays "00:00".
                DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue;

                DateTime previousStartDate = DateTime.MinValue, previousEndDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    // Fetch current and previous date ranges.
                    (startDate, endDate, previousStartDate, previousEndDate) = this.GetFilteredDates(dto.FilterBy, isExportingReportData);
                }

                #region If Start Date & End Date Selected
                // Runs after the FilterBy block, so explicit dates override any preset range when
                // both are sent.
                if (dto.StartDate != null && dto.EndDate != null)
                {
                    DateTime currentDate = DateTime.Now;
                    startDate = dto.StartDate.Value.Date;
                    // Stretches the end to the last tick of its day so the whole final day is
                    // included. An end date of day D becomes D 23:59:59.9999999.
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    // Fetch previous period dates
                    (previousStartDate, previousEndDate) = GetPreviousPeriod(startDate, endDate);
                }
                #endregion

                // A null UserId means report every member of the team; otherwise only the given
                // agent is reported.
                if (dto.UserId == null)
                {
                    // Only Id, Name and Email are projected, so each user yields a lightweight
                    // anonymous object for the loop below.
                    var users = await context.Users.Where(query => query.UserTeams.Any(query => query.TeamId == Guid.Parse(dto.TeamId)))
                        .Include(query => query.UserTeams.Where(query => query.TeamId == Guid.Parse(dto.TeamId)))
                        .Select(query => new
                        {
                            Id = query.Id,
                            Name = query.Name,
                            Email = query.Email
                        }).ToListAsync();

                    List<ResolutionResponseResult> result = new List<ResolutionResponseResult>();
                    foreach (var user in users)
                    {
                        // Defaults returned for a user who has no ticket in the window.
                        var res = "00:00";
                        var response1 = "00:00";

                        // Loads every deal linked to this user, across all teams. Only the date
                        // filters below narrow the set.
                        var dealUsers = await context.DealUsers.Include(query => query.Deal).Where(query => query.UserId == user.Id).ToListAsync();
                        List<Deal> tickets = dealUsers.Select(query => query.Deal).ToList();
                        // A ticket counts toward resolution only if it has both timestamps and was
                        // closed inside the window. Creation may fall before the window.
                        var resolveTickets = tickets.Where(e =>
                                                      e.TicketCreatedAt.HasValue &&
                                                      e.TicketClosedAt.HasValue &&
                                                      e.TicketClosedAt >= startDate && e.TicketClosedAt <= endDate
                                                  ).ToList();

                        // Calculate Average Resolution Time only if tickets exist
                        if (resolveTickets.Count > 0)
                        {
                            // Average of closed-minus-created in minutes. For example, tickets
                            // resolved in 90 and 150 minutes average 120, which formats as
                            // "02:00".
                            var avgMinutes = resolveTickets
                                .Where(ticket => ticket.TicketCreatedAt.HasValue && ticket.TicketClosedAt.HasValue)
                                .Select(ticket => (ticket.TicketClosedAt.Value - ticket.TicketCreatedAt.Value).TotalMinutes)
                                .DefaultIfEmpty(0)
                                .Average();
                            TimeSpan averageResolutionTime = TimeSpan.FromMinutes(avgMinutes);
                            // TotalHours is cast to int, so spans over a day keep their full hour
                            // count. For example, 26.5 hours formats as "26:30".
                            res = $"{(int)averageResolutionTime.TotalHours:00}:{averageResolutionTime.Minutes:00}";
                        }

                        // Calculate Average First Response Time only if tickets exist
                        var responsedTickets = tickets.Where(ticket => ticket.FirstResponseTime >= startDate
                                                                     && ticket.FirstResponseTime <= endDate).ToList();

                        if (responsedTickets.Count > 0)
                        {
                            // DefaultIfEmpty(0) covers the case where the filter drops every
                            // ticket, for example none flagged IsResponded. The average is then 0
                            // and formats as "00:00".
                            var avgMinutes = responsedTickets
                                .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue)
                                .Select(ticket => (ticket.FirstResponseTime.Value - ticket.TicketCreatedAt.Value).TotalMinutes)
                                .DefaultIfEmpty(0)
                                .Average();
                            TimeSpan averageResponseTime = TimeSpan.FromMinutes(avgMinutes);
                            // The hh specifier shows only the Hours component, so whole days are
                            // dropped. For example, 26.5 hours formats as "02:30", unlike the
                            // resolution format above.
                            response1 = averageResponseTime.ToString(@"hh\:mm");
                        }

                        ResolutionResponseResult resolutionResponseResult = new ResolutionResponseResult()
                        {
                            UserId = user.Id,
                            UserName = user.Name,
                            AverageResponseTime = response1,
                            AverageResolutionTime = res
                        };

                        result.Add(resolutionResponseResult);
                    }

                    response.StatusCode = 200;
                    response.Message = "Average response & resolution time fetched successfully.";
                    response.Data = result;
                }
                else
                {
                    // Fetch Data Against Specified Agent (if user id is provided)
                    List<DealUser> deals = await context.DealUsers.Include(query => query.Deal).Where(query => query.UserId == dto.UserId).ToListAsync();

                    var user = await context.Users.Where(query => query.Id == dto.UserId).FirstOrDefaultAsync();

                    var res = "00:00";
                    var response1 = "00:00";

                    List<Deal> tickets = deals.Select(query => query.Deal).ToList();
                    // Calculate User Average Resolution Time
                    if (tickets.Count > 0)
                    {
                        // Nested filters reach the same set as the team branch: closed tickets
                        // whose close time is inside the window.
                        List<Deal> resolveTickets = tickets.Where(query => query.TicketClosedAt != null).ToList();
                        if (resolveTickets.Count > 0)
                        {
                            List<Deal> periodResolvedTickets = resolveTickets.Where(query => query.TicketClosedAt >= startDate && query.TicketClosedAt <= endDate).ToList();
                            if (periodResolvedTickets.Count > 0)
                            {
                                var avgMinutes = periodResolvedTickets
                                    .Where(ticket => ticket.TicketCreatedAt.HasValue && ticket.TicketClosedAt.HasValue)
                                    .Select(ticket => (ticket.TicketClosedAt.Value - ticket.TicketCreatedAt.Value).TotalMinutes)
                                    .DefaultIfEmpty(0)
                                    .Average();
                                TimeSpan averageResolutionTime = TimeSpan.FromMinutes(avgMinutes);
                                res = $"{(int)averageResolutionTime.TotalHours:00}:{averageResolutionTime.Minutes:00}";
                            }
                        }

                        List<Deal> responsedTickets = tickets.Where(query => query.IsResponded).ToList();
                        if (responsedTickets.Count > 0)
                        {
                            // Unlike the team branch, response eligibility here depends on
                            // TicketCreatedAt lying in the window, not on FirstResponseTime.
                            List<Deal> periodResponsedTickets = responsedTickets.Where(query => query.TicketCreatedAt >= startDate && query.TicketCreatedAt <= endDate).ToList();
                            if (periodResponsedTickets.Count > 0)
                            {
                                var avgMinutes = periodResponsedTickets
                                    .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue)
                                    .Select(ticket => (ticket.FirstResponseTime.Value - ticket.TicketCreatedAt.Value).TotalMinutes)
                                    .DefaultIfEmpty(0)
                                    .Average();
                                TimeSpan averageResponseTime = TimeSpan.FromMinutes(avgMinutes);
                                response1 = averageResponseTime.ToString(@"hh\:mm");
                            }
                        }
                    }

                    response.StatusCode = 200;
                    response.Message = "Average response & resolution time fetched successfully.";
                    // Wrapped in a one-element array so the single-agent response keeps the same
                    // collection shape as the team response.
                    response.Data = new ResolutionResponseResult[]
                    {
                        new ResolutionResponseResult()
                        {
                            UserId = user.Id,
                            UserName = user.Name,
                            AverageResponseTime = response1,
                            AverageResolutionTime = res
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // The inner exception's message is preferred when present. Data is left unset on
                // failure.
                response.Message = ex.InnerException?.Message ?? ex.Message;
            }

            // The single exit for the 404, 200 and 500 outcomes.
            return response;
        }
        #endregion
    }
}
