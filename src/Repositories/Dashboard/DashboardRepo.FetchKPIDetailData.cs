/*
 * Builds the detail listing behind a dashboard KPI card by narrowing the deals query step by step,
 * then grouping what is left by pipeline and returning one page of those groups. A date window
 * comes from a preset duration or from explicit start and end dates, and is converted to UTC with
 * the timezone carried in the caller's JWT. The caller's visibility level picks which deals they
 * may see, and then pipeline, date, search and KPI rules each add a condition. The query runs
 * once, and the rows are grouped in memory by pipeline name and passed through dealDataMaper.
 * Failures come back as a 400, 404 or 500 ResponseType rather than as exceptions.
 */
using obnora.DTO.Dashboard;
using obnora.Models;
using obnora.Utils.Enums.Dashboard;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using System.Linq;
using obnora.DTO.Pagination;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// Exposes the injected _timezoneHelper under the name used below for converting the window
        /// bounds to UTC.
        /// </summary>
        private Utils.Helper.TimezoneHelpers.ITimezoneHelper timezoneHelper => _timezoneHelper;

        /// <summary>
        /// Paging counts pipeline groups, not single deals, so PageSize limits how many pipelines
        /// come back per page.
        /// </summary>
        public async Task<ResponseType> FetchKPIDetailData(DashboardKPIDetailDto dto, PaginationFilter paginationFilter)
        {
            // The try covers everything, including token reads and the awaited lookups, so any
            // failure turns into the 500 response at the end of the method.
            try
            {
                // Both ends of each window stay at DateTime.MinValue unless one of the two
                // branches below sets them.
                DateTime currentStartDate = DateTime.MinValue,
                         currentEndDate = DateTime.MinValue,
                         previousStartDate = DateTime.MinValue,
                         previousEndDate = DateTime.MinValue;

                // A preset duration fills the current window and its comparison window in one
                // call.
                if (dto.FilterByDuration != null)
                {
                    (currentStartDate, currentEndDate, previousStartDate, previousEndDate) = GetFilteredDates(dto.FilterByDuration);
                }
                // This branch runs after the preset one, so when a duration and both explicit
                // dates are sent, the explicit dates win; a single date on its own is ignored.
                if ((dto.StartDate != null) && (dto.EndDate != null))
                {



                    // Keeping only the date part drops any time of day, so the window starts at
                    // midnight of the start day.
                    var startWithCurrentTime = dto.StartDate.Value.Date;

                    // Moving to the next midnight and stepping back one tick gives the last
                    // instant of the end day; for example, an end value at 14:30 becomes
                    // 23:59:59.9999999 of that day, which keeps the inclusive <= checks below
                    // covering the whole day.
                    var endOfDay = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    currentStartDate = startWithCurrentTime;
                    currentEndDate = endOfDay;
                    (previousStartDate, previousEndDate) = GetPreviousPeriod(currentStartDate, currentEndDate);
                }

                // Only the page number and page size are carried over from the incoming filter.
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

                #region FILTER DEALS BY USER JWT TOKEN

                // The timezone from the token is the one used to turn the local window bounds into
                // UTC.
                var userTimezone = _jwtToken.ExtractTimezone();

                var authUserId = _jwtToken.ExtractUserId();
                // When the caller's parent id equals their own id, the first visibility branch
                // below applies to them.
                var parentId = await _getParent.GetParentIdAsync(authUserId);

                var visibility = new GetVisibilityLevel(context);
                // The level looked up for the "Dashboard" area picks one of the three ownership
                // filters below.
                var visibilityLevel = await visibility.GetVisibilityAsync(authUserId, "Dashboard");

                // Convert datetime to utc before processing - since the deal is saved as utc in shared dashboard service as we dont have access to user details there
                currentStartDate = timezoneHelper.ConvertToUtc(currentStartDate, userTimezone);
                currentEndDate = timezoneHelper.ConvertToUtc(currentEndDate, userTimezone);

                // Board and Pipeline are included because the results are later grouped by
                // Board.Pipeline.Name in memory. Nothing runs against the database until
                // ToListAsync.
                var deals = context.Deals
                    .Include(d => d.Board).ThenInclude(d => d.Pipeline)
                    .Include(d => d.Activities).ThenInclude(d => d.ActivityStatus)
                    .AsQueryable();

                // A request without pipeline ids is rejected with 400 here, before the deals query
                // is ever run.
                if (dto.PipelineIds == null || !dto.PipelineIds.Any())
                {
                    return new ResponseType()
                    {
                        StatusCode = 400,
                        Message = "Please provide pipeline Ids to fetch deals",
                        Data = null
                    };
                }

                // Callers who are their own parent, or who have All visibility, see every deal
                // whose UserId is the parent id.
                if (parentId == authUserId || visibilityLevel == RoleEnums.VisibilityLevel.All)
                {
                    deals = deals
                        .Include(d => d.DealTeams).ThenInclude(dt => dt.Team)
                        .Include(d => d.DealUsers).ThenInclude(du => du.User)
                        .Where(d => d.UserId == parentId);
                }
                else if (visibilityLevel == RoleEnums.VisibilityLevel.Team)
                {
                    // Loads the ids of the caller's teams so the team filter can test membership
                    // against a fixed list.
                    List<Guid> teamIds = await context.UserTeams
                        .Where(x => x.UserId == authUserId)
                        .Select(x => x.TeamId)
                        .ToListAsync();

                    // A deal is visible if it belongs to any of the caller's teams or if the
                    // caller is assigned to it directly.
                    deals = deals.Include(d => d.DealTeams).ThenInclude(dt => dt.Team)
                                 .Include(d => d.DealUsers).ThenInclude(du => du.User)
                                 .Where(d => d.DealTeams.Any(dt => teamIds.Contains(dt.TeamId))
                                          || d.DealUsers.Any(du => du.UserId == authUserId));
                }
                else
                {
                    // With any other visibility level, only deals the caller is assigned to
                    // remain.
                    deals = deals.Include(d => d.DealUsers).ThenInclude(du => du.User)
                                 .Where(d => d.DealUsers.Any(du => du.UserId == authUserId));
                }
                #endregion

                #region Replaced with user filter

                if (dto.PipelineIds != null && dto.PipelineIds.Any())
                {
                    // Guid.Parse throws on any id that is not a GUID, which ends in the 500
                    // response rather than a 400.
                    var pipelineGuidIds = dto.PipelineIds.Select(id => Guid.Parse(id)).ToList();
                    // Pipeline membership is tested through the deal's board, not through a field
                    // on the deal itself.
                    deals = deals.Where(d => pipelineGuidIds.Contains(d.Board.PipelineId));
                }

                // For these KPIs a deal counts if it was created or updated inside the window. The
                // overdue and not-overdue KPIs are not listed, because they test their own
                // due-time window further down.
                switch (dto.KPI)
                {
                    case DashboardKPI.OpenTickets:
                    case DashboardKPI.EscalatedTickets:
                    case DashboardKPI.OnHoldTickets:
                    case DashboardKPI.TotalTickets:
                    case DashboardKPI.TotalClosedTickets:
                    case DashboardKPI.HighPriorityClosedTickets:
                    case DashboardKPI.MediumPriorityClosedTickets:
                    case DashboardKPI.LowPriorityClosedTickets:
                        // The CreatedAt and UpdatedAt checks are joined with OR, so a deal only
                        // has to fall inside the window by one of its two timestamps.
                        deals = deals.Where(d =>
                              (d.CreatedAt >= currentStartDate && d.CreatedAt <= currentEndDate) ||
                              (d.UpdatedAt >= currentStartDate && d.UpdatedAt <= currentEndDate));
                        break;
                }

                // The search applies only when a FilterBy value and a non-empty SearchTerm are
                // both present. Lower-casing both sides makes it a case-insensitive substring
                // match on the team or user name.
                if (dto.FilterBy != null && !string.IsNullOrEmpty(dto.SearchTerm))
                {
                    switch (dto.FilterBy)
                    {
                        case DashboardKPIDetailFilterBy.Team:
                            deals = deals.Where(d => d.DealTeams.Any(dt => dt.Team.Name.ToLower().Contains(dto.SearchTerm.ToLower())));
                            break;
                        case DashboardKPIDetailFilterBy.User:
                            deals = deals.Where(d => d.DealUsers.Any(du => du.User.Name.ToLower().Contains(dto.SearchTerm.ToLower())));
                            break;
                    }
                }

                switch (dto.KPI)
                {
                    // This narrows the created-or-updated match from the first switch to created
                    // only, so a deal that was merely updated inside the window drops out.
                    case DashboardKPI.TotalTickets:
                        deals = deals.Where(d => (d.CreatedAt >= currentStartDate && d.CreatedAt <= currentEndDate));
                        break;
                    case DashboardKPI.OpenTickets:
                        // Open means any board not named "Closed", so "On Hold" and "Escalated"
                        // deals count here as well.
                        deals = deals.Where(wd => wd.Board.Name != "Closed");
                        break;
                    case DashboardKPI.OnHoldTickets:
                        deals = deals.Where(wd => wd.Board.Name == "On Hold");
                        break;
                    case DashboardKPI.EscalatedTickets:
                        deals = deals.Where(wd => wd.Board.Name == "Escalated");
                        break;
                    case DashboardKPI.TotalClosedTickets:
                        deals = deals.Where(wd => wd.Board.Name == "Closed");
                        break;
                    case DashboardKPI.TotalOverdueTickets:
                        // A deal's due time is CreatedAt plus the board's ExpectedTime in hours.
                        // It counts as overdue when the current UTC time is past that due time and
                        // the due time lies inside the window; for example, a deal created at
                        // 08:00 on a board with ExpectedTime 24 is due at 08:00 the next day.
                        // Boards with ExpectedTime 0 never count as overdue.
                        deals = deals.Where(wd => wd.Board.Name != "Closed"
                                                    && wd.Board.ExpectedTime > 0
                                                    && (DateTime.UtcNow - wd.CreatedAt).TotalHours > wd.Board.ExpectedTime
                                                    && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) >= currentStartDate
                                                    && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) <= currentEndDate);
                        break;
                    case DashboardKPI.HighPriorityOverdueTickets:
                        // This is the same overdue test as the total case, limited to High
                        // priority; the enum values are compared as ints.
                        deals = deals.Where(wd => wd.Board.Name != "Closed"
                                                    && wd.Board.ExpectedTime > 0
                                                    && (DateTime.UtcNow - wd.CreatedAt).TotalHours > wd.Board.ExpectedTime
                                                    && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) >= currentStartDate
                                                    && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) <= currentEndDate
                                                    && (int)wd.TicketPriority == (int)TicketPriorityStatusEnum.High);
                        break;
                    case DashboardKPI.MediumPriorityOverdueTickets:
                        // This is the same overdue test as the total case, limited to Medium
                        // priority.
                        deals = deals.Where(wd => wd.Board.Name != "Closed"
                                                    && wd.Board.ExpectedTime > 0
                                                    && (DateTime.UtcNow - wd.CreatedAt).TotalHours > wd.Board.ExpectedTime
                                                    && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) >= currentStartDate
                                                    && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) <= currentEndDate
                                                    && (int)wd.TicketPriority == (int)TicketPriorityStatusEnum.Medium);
                        break;
                    case DashboardKPI.LowPriorityOverdueTickets:
                        // This is the same overdue test as the total case, limited to Low
                        // priority.
                        deals = deals.Where(wd => wd.Board.Name != "Closed"
                                                    && wd.Board.ExpectedTime > 0
                                                    && (DateTime.UtcNow - wd.CreatedAt).TotalHours > wd.Board.ExpectedTime
                                                    && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) >= currentStartDate
                                                    && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) <= currentEndDate
                                                    && (int)wd.TicketPriority == (int)TicketPriorityStatusEnum.Low);
                        break;
                    case DashboardKPI.TotalNotOverdueTickets:
                        // Open deals on a board with ExpectedTime 0 always count here, whatever
                        // the window. Otherwise the deal counts while its due time has not yet
                        // passed, provided the due time lies inside the window.
                        deals = deals.Where(wd => wd.Board.Name != "Closed"
                                                    && (wd.Board.ExpectedTime == 0
                                                        || (wd.Board.ExpectedTime > 0
                                                            && (DateTime.UtcNow - wd.CreatedAt).TotalHours < wd.Board.ExpectedTime
                                                            && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) >= currentStartDate
                                                            && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) <= currentEndDate)));
                        break;
                    case DashboardKPI.HighPriorityNotOverdueTickets:
                        // This is the not-overdue rule above, limited to High priority.
                        deals = deals.Where(wd => wd.Board.Name != "Closed"
                                                    && (wd.Board.ExpectedTime == 0
                                                        || (wd.Board.ExpectedTime > 0
                                                            && (DateTime.UtcNow - wd.CreatedAt).TotalHours < wd.Board.ExpectedTime
                                                            && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) >= currentStartDate
                                                            && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) <= currentEndDate))
                                                    && (int)wd.TicketPriority == (int)TicketPriorityStatusEnum.High);
                        break;
                    case DashboardKPI.MediumPriorityNotOverdueTickets:
                        // This is the not-overdue rule above, limited to Medium priority.
                        deals = deals.Where(wd => wd.Board.Name != "Closed"
                                                    && (wd.Board.ExpectedTime == 0
                                                        || (wd.Board.ExpectedTime > 0
                                                            && (DateTime.UtcNow - wd.CreatedAt).TotalHours < wd.Board.ExpectedTime
                                                            && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) >= currentStartDate
                                                            && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) <= currentEndDate))
                                                    && (int)wd.TicketPriority == (int)TicketPriorityStatusEnum.Medium);
                        break;
                    case DashboardKPI.LowPriorityNotOverdueTickets:
                        // This is the not-overdue rule above, limited to Low priority.
                        deals = deals.Where(wd => wd.Board.Name != "Closed"
                                                    && (wd.Board.ExpectedTime == 0
                                                        || (wd.Board.ExpectedTime > 0
                                                            && (DateTime.UtcNow - wd.CreatedAt).TotalHours < wd.Board.ExpectedTime
                                                            && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) >= currentStartDate
                                                            && wd.CreatedAt.AddHours(Convert.ToDouble(wd.Board.ExpectedTime)) <= currentEndDate))
                                                    && (int)wd.TicketPriority == (int)TicketPriorityStatusEnum.Low);
                        break;
                    case DashboardKPI.HighPriorityClosedTickets:
                        // Closed deals of one priority; these also passed the created-or-updated
                        // window check from the first switch.
                        deals = deals.Where(wd => wd.Board.Name == "Closed" && wd.TicketPriority == TicketPriorityStatusEnum.High);
                        break;
                    case DashboardKPI.MediumPriorityClosedTickets:
                        deals = deals.Where(wd => wd.Board.Name == "Closed" && wd.TicketPriority == TicketPriorityStatusEnum.Medium);
                        break;
                    case DashboardKPI.LowPriorityClosedTickets:
                        deals = deals.Where(wd => wd.Board.Name == "Closed" && wd.TicketPriority == TicketPriorityStatusEnum.Low);
                        break;
                }

                #endregion

                // Every Where above only built up the query; this line runs it once against the
                // database.
                var result = await deals.ToListAsync();


                // An empty result returns 404 instead of an empty page.
                if (!result.Any()) return new ResponseType() { StatusCode = 404, Message = "No Deals Found!", Data = null };

                // Grouping happens in memory, keyed by pipeline name. The null-conditional chain
                // puts deals without a loaded board or pipeline into a single group whose key is
                // null.
                var groupedResults = result
                                    .GroupBy(d => d?.Board?.Pipeline?.Name)
                                    .Select(group => dealDataMaper(group));

                // Paging happens after grouping; for example, page 2 with size 10 skips the first
                // 10 pipeline groups and takes the next 10.
                var paginatedResult = groupedResults
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize);

                // TotalRecords is the number of pipeline groups, not the number of deals.
                var totalRecords = groupedResults.Count();

                // With 25 groups, page 2 and size 10, HasNextPage is 20 < 25, which is true, and
                // TotalPages is the ceiling of 2.5, which is 3.
                return new ResponseType()
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = new
                    {
                        HasNextPage = filter.PageNumber * filter.PageSize < totalRecords,
                        HasPreviousPage = filter.PageNumber > 1,
                        PageNumber = filter.PageNumber,
                        PageSize = filter.PageSize,
                        TotalRecords = totalRecords,
                        TotalPages = (int)Math.Ceiling((double)totalRecords / filter.PageSize),
                        Records = paginatedResult,
                    }
                };
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when one exists, and Data is left
                // unset.
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }
    }
}
