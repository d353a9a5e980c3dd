/*
 * Builds the shared pieces of the analytics endpoints: date windows for a preset filter and the
 * matching earlier window, chart axis labels, bucket keys for grouping records, a percentage
 * change between two counts, and the dropdown lists of activity statuses, pipelines, users and
 * teams. The date helpers do no I/O and work in local server time. The dropdown methods read the
 * caller's id and timezone from the JWT, resolve a parent id and a visibility level, then query
 * the database context. GetPipelinesDDL converts the chosen window to UTC and hands it to one of
 * two pipeline fetchers, picked by visibility. Every dropdown method turns exceptions into a
 * ResponseType with status 500 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;
using TimezoneHelpers = obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Repositories.Analytics
{
    /// <summary>
    /// Keeps no state beyond the three injected services; each call builds its own ExtractParentId
    /// and GetVisibilityLevel helpers over the same context.
    /// </summary>
    public class AnalyticsSharedRepo : IAnalyticsSharedRepo
    {
        /// <summary>
        /// Shared by the queries here and passed to ExtractParentId and GetVisibilityLevel, so all
        /// reads in one call go through the same context.
        /// </summary>
        private readonly DatabaseContext _dbContext;
        /// <summary>
        /// Source of the caller's user id and timezone, both read per request rather than stored.
        /// </summary>
        private readonly IJwtToken _jwtToken;
        /// <summary>
        /// Converts local day boundaries in the caller's timezone to UTC before they are compared
        /// with CreatedAt in GetPipelinesDDL.
        /// </summary>
        private readonly TimezoneHelpers.ITimezoneHelper _timezoneHelper;
        public AnalyticsSharedRepo(DatabaseContext _dbContext, IJwtToken _jwtToken, TimezoneHelpers.ITimezoneHelper _timezoneHelper)
        {
            this._dbContext = _dbContext;
            this._jwtToken = _jwtToken;
            this._timezoneHelper = _timezoneHelper;
        }
        // Returns Current Start Date, Current End Date, Previous Start Date, Previous End Date 
        public (DateTime, DateTime, DateTime, DateTime) GetFilteredDates(AnalyticsFilterBy? filterBy)
        {
            // Each value stays DateTime.MinValue when filterBy is null or is a value not handled
            // below, so callers get four MinValue dates rather than an exception.
            DateTime currentStartDate = DateTime.MinValue, currentEndDate = DateTime.MinValue;
            DateTime previousStartDate = DateTime.MinValue, previousEndDate = DateTime.MinValue;

            // Windows are built from local server time and keep the current time of day; callers
            // such as GetPipelinesDDL take .Date to snap to day boundaries.
            DateTime now = DateTime.Now;

            if (filterBy.HasValue)
            {
                switch (filterBy)
                {
                    // Start and end are the same instant; the previous window is that instant a
                    // day earlier, widened by one minute.
                    case AnalyticsFilterBy.Today:
                        currentStartDate = now;
                        currentEndDate = now;
                        previousStartDate = currentStartDate.AddDays(-1);
                        previousEndDate = previousStartDate.AddMinutes(1);
                        break;

                    case AnalyticsFilterBy.Yesterday:
                        currentStartDate = now.AddDays(-1);
                        currentEndDate = currentStartDate.AddMinutes(1);
                        previousStartDate = currentStartDate.AddDays(-1);
                        previousEndDate = previousStartDate.AddMinutes(1);
                        break;

                    case AnalyticsFilterBy.Week:
                        // Moves back to Monday: on Wednesday (3) this adds -3+1 = -2 days. On
                        // Sunday (0) it adds +1, landing on the next Monday, which the check below
                        // pulls back 7 days.
                        currentStartDate = now.AddDays(-(int)now.DayOfWeek + (int)DayOfWeek.Monday);
                        if (currentStartDate > now)
                            currentStartDate = currentStartDate.AddDays(-7);
                        currentEndDate = now;
                        previousStartDate = currentStartDate.AddDays(-7);
                        // The previous week ends one tick before the current Monday at the same
                        // time of day, so the two windows do not overlap.
                        previousEndDate = previousStartDate.AddDays(7).AddTicks(-1);
                        break;

                    case AnalyticsFilterBy.LastWeek:
                        // (DayOfWeek + 6) % 7 is the number of days since Monday: Wednesday gives
                        // 2, so -2-7 = -9 days; Sunday gives 6, so -13 days.
                        currentStartDate = now.AddDays(-(((int)now.DayOfWeek + 6) % 7) - 7); // Last week's Monday
                        currentEndDate = currentStartDate.AddDays(6); // Last week's Sunday
                        previousStartDate = currentStartDate.AddDays(-7); // Previous week's Monday
                        previousEndDate = previousStartDate.AddDays(6); // Previous week's Sunday
                        break;
                        

                    case AnalyticsFilterBy.Month:
                        // The first of the month keeps the current hour, minute and second but
                        // drops milliseconds, so it is never later than now. Example: 15 Mar 10:00
                        // gives 1 Mar 10:00.
                        currentStartDate = new DateTime(now.Year, now.Month, 1, now.Hour, now.Minute, now.Second);
                        currentEndDate = now;
                        previousStartDate = currentStartDate.AddMonths(-1);
                        // From 1 Feb 10:00 this gives 28 Feb 10:00 in a non-leap year, the
                        // previous month's last day at the same time.
                        previousEndDate = previousStartDate.AddMonths(1).AddDays(-1);
                        break;

                    case AnalyticsFilterBy.LastMonth:
                        // The date is built on day 1 before AddMonths(-1), so the shift can never
                        // hit a day that the earlier month lacks.
                        currentStartDate = new DateTime(now.Year, now.Month, 1, now.Hour, now.Minute, now.Second).AddMonths(-1);
                        currentEndDate = currentStartDate.AddMonths(1).AddDays(-1);
                        previousStartDate = currentStartDate.AddMonths(-1);
                        previousEndDate = previousStartDate.AddMonths(1).AddDays(-1);
                        break;

                    case AnalyticsFilterBy.Quarter:
                        // GetQuarterStart returns midnight, so this window starts at 00:00 and
                        // ends at now.
                        currentStartDate = GetQuarterStart(now);
                        currentEndDate = now;
                        previousStartDate = currentStartDate.AddMonths(-3);
                        // For a quarter starting 1 Apr, the previous quarter runs from 1 Jan 00:00
                        // to 31 Mar 23:59:59.9999999.
                        previousEndDate = previousStartDate.AddMonths(3).AddTicks(-1);
                        break;

                    case AnalyticsFilterBy.LastQuarter:
                        currentStartDate = GetQuarterStart(now).AddMonths(-3);
                        currentEndDate = currentStartDate.AddMonths(3).AddTicks(-1);
                        previousStartDate = currentStartDate.AddMonths(-3);
                        previousEndDate = previousStartDate.AddMonths(3).AddTicks(-1);
                        break;
                }
            }

            return (currentStartDate, currentEndDate, previousStartDate, previousEndDate);
        }

        /// <summary>
        /// Maps the month to its quarter by integer division: May (5) gives 4/3+1 = 2, so 1 Apr.
        /// Month is always 1 to 12, so the discard arm is never taken.
        /// </summary>
        private static DateTime GetQuarterStart(DateTime date)
        {
            return ((date.Month - 1) / 3 + 1) switch
            {
                1 => new DateTime(date.Year, 1, 1), // Q1: Jan - Mar
                2 => new DateTime(date.Year, 4, 1), // Q2: Apr - Jun
                3 => new DateTime(date.Year, 7, 1), // Q3: Jul - Sep
                4 => new DateTime(date.Year, 10, 1), // Q4: Oct - Dec
                _ => DateTime.MinValue // Fallback (should not reach here)
            };
        }

        // Helper method to determine the previous equivalent period for a given date range - Custom FIlter
        public (DateTime previousStartDate, DateTime previousEndDate) GetPreviousPeriod(DateTime currentStartDate, DateTime currentEndDate)
        {
            // The previous window has the same length and ends one tick before currentStartDate.
            // Example: 10 Jan 00:00 to 16 Jan 00:00 is 6 days, giving 3 Jan 23:59:59.9999999 to 9
            // Jan 23:59:59.9999999. A reversed range gives a negative duration and a previous
            // start later than its end.
            TimeSpan duration = currentEndDate - currentStartDate;

            DateTime previousEndDate = currentStartDate.AddTicks(-1);
            DateTime previousStartDate = previousEndDate - duration;

            return (previousStartDate, previousEndDate);
        }

        // ✅ Calculate progress percentage
        public double CalculateProgressPercentage(int current, int previous)
        {
            // if Both are 0
            if (current == 0 && previous == 0)
            {
                // Returning 0 here keeps the division below from running with a zero divisor.
                return 0;
            }
            // if Prev is 0
            if (previous == 0)
            {
                // Any nonzero current against a zero previous reports 100, whatever its size or
                // sign, because a ratio against 0 is undefined.
                return 100;
            }

            // Standard Case
            var percentageIncrease = ((double)(current - previous) / previous) * 100;
            // Only increases are capped: 30 vs 20 gives 50, and 50 vs 20 gives 150, which becomes
            // 100, while 10 vs 20 stays -50. Math.Round uses banker's rounding here, so 2.5
            // becomes 2.
            return Math.Min(Math.Round(percentageIncrease), 100); // Rounding to nearest integer
        }

        public List<string> GenerateCategoriesByFilter(AnalyticsFilterBy filterBy, DateTime startDate, DateTime endDate)
        {
            // Labels use the same formats that FormatDateForGrouping produces for each filter, so
            // grouped keys can be matched to these axis positions.
            var categories = new List<string>();
            switch (filterBy)
            {
                // Today and Yesterday get a single label because their window covers one day.
                case AnalyticsFilterBy.Today:
                    categories.Add(startDate.ToString("dd MMM"));
                    break;

                case AnalyticsFilterBy.Yesterday:
                    categories.Add(startDate.ToString("dd MMM"));
                    break;

                case AnalyticsFilterBy.Week:
                    // Steps one day at a time with the end included. With Week on a Wednesday the
                    // window runs from Monday to now, giving Mon, Tue, Wed. Each step keeps
                    // startDate's time of day, so a time later than endDate's would drop the last
                    // day.
                    for (var date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        categories.Add(date.ToString("ddd")); // Mon, Tue, etc.
                    }
                    break;

                case AnalyticsFilterBy.LastWeek:
                    for (var date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        categories.Add(date.ToString("ddd")); // Mon, Tue, etc.
                    }
                    break;

                case AnalyticsFilterBy.Month:
                    // For Month on the 15th, the window from the 1st to now yields 15 labels, 1 to
                    // 15.
                    for (var date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        categories.Add(date.Day.ToString()); // 1 to 30/31
                    }
                    break;

                case AnalyticsFilterBy.LastMonth:
                    for (var date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        categories.Add(date.Day.ToString()); // 1 to 30/31
                    }
                    break;

                case AnalyticsFilterBy.Quarter:
                    // Steps by whole months, so a quarter window yields up to three labels, such
                    // as Apr, May, Jun for LastQuarter, or only Apr, May in mid-May for Quarter.
                    for (var date = startDate; date <= endDate; date = date.AddMonths(1))
                    {
                        categories.Add(date.ToString("MMM")); // Jan, Feb, Mar
                    }
                    break;

                case AnalyticsFilterBy.LastQuarter:
                    for (var date = startDate; date <= endDate; date = date.AddMonths(1))
                    {
                        categories.Add(date.ToString("MMM")); // Jan, Feb, Mar
                    }
                    break;

                default:
                    // Thrown for any enum value not listed above; custom ranges go through
                    // GenerateCategoriesByDateRange instead.
                    throw new ArgumentException("Invalid filter type");
            }
            return categories;

        }

        // Categoies for Custom Filter
        public List<string> GenerateCategoriesByDateRange(DateTime startDate, DateTime endDate)
        {
            var categories = new List<string>();
            // TotalDays is fractional, so the thresholds compare exact spans: 1 Jan 00:00 to 8 Jan
            // 00:00 is exactly 7 and still gets weekday labels.
            var totalDays = (endDate - startDate).TotalDays;

            if (totalDays <= 7)
            {
                // The loop includes the end, so dates exactly seven days apart give eight labels,
                // with the first weekday repeated.
                for (var date = startDate; date <= endDate; date = date.AddDays(1))
                {
                    categories.Add(date.ToString("ddd")); // Mon, Tue, etc.
                }
            }
            else if (totalDays <= 31)
            {
                // Example: 1 Jan to 20 Jan is 19 days and yields 1 through 20.
                for (var date = startDate; date <= endDate; date = date.AddDays(1))
                {
                    categories.Add(date.Day.ToString()); // 1 to 30/31
                }
            }
            else if (totalDays <= 365)
            {
                // Month labels stop once the next step passes endDate, so 15 Jan to 10 Mar yields
                // only Jan and Feb.
                for (var date = startDate; date <= endDate; date = date.AddMonths(1))
                {
                    categories.Add(date.ToString("MMM")); // Jan, Feb, Mar
                }
            }
            else
            {
                // Ranges longer than a year get one label per year, stepping from startDate's
                // month and day.
                for (var date = startDate; date <= endDate; date = date.AddYears(1))
                {
                    categories.Add(date.ToString("yyyy")); // 2020, 2021, 2022
                }
            }

            return categories;
        }

        public string FormatDateForGrouping(DateTime date, AnalyticsFilterBy? filterBy, double? duration)
        {
            // With no preset filter, the duration in days picks the bucket, using the same
            // thresholds as GenerateCategoriesByDateRange. A null duration matches none of the
            // relational patterns and falls through to the yearly format.
            if (filterBy == null)
            {
                return duration switch
                {

                    <= 7 => date.ToString("ddd"), // Mon, Tue, etc.
                    <= 31 => date.Day.ToString(),  // 1 to 30/31
                    <= 365 => date.ToString("MMM"),   // Jan,Feb,Mar
                    _ => date.ToString("yyyy"), // 2020, 2021, 2022
                };
            }

            // Each preset maps to the format its labels use in GenerateCategoriesByFilter; the
            // Today and Yesterday keys carry day and month, so one bucket holds that day.
            if (filterBy.HasValue)
            {
                // logic for filter
                switch (filterBy)
                {
                    case AnalyticsFilterBy.Today:
                        return date.ToString("dd MMM");

                    case AnalyticsFilterBy.Yesterday:
                        return date.ToString("dd MMM");

                    case AnalyticsFilterBy.Week:
                        return date.ToString("ddd"); // Mon, Tue, etc.

                    case AnalyticsFilterBy.LastWeek:
                        return date.ToString("ddd"); // Mon, Tue, etc.

                    case AnalyticsFilterBy.Month:
                        return date.Day.ToString(); // 1 to 30/31

                    case AnalyticsFilterBy.LastMonth:
                        return date.Day.ToString(); // 1 to 30/31

                    case AnalyticsFilterBy.Quarter:
                        return date.ToString("MMM"); // Jan, Feb, Mar

                    case AnalyticsFilterBy.LastQuarter:
                        return date.ToString("MMM"); // Jan, Feb, Mar

                    default:
                        throw new ArgumentException("Invalid filter type");
                }
            }
            throw new ArgumentException("Invalid filter type");



        }
        /// <summary>
        /// Lists activity statuses for a dropdown, taken from those stored under the account's
        /// parent id; statuses with a null name are left out.
        /// </summary>
        public async Task<ResponseType> GetActivityStatusDDL()
        {
            try
            {
                var responseData = new ResponseType();
                // -- Getting Taskned Info -- //
                var authUserId = _jwtToken.ExtractUserId();
                var parentIdHelper = new ExtractParentId(_dbContext);
                // Statuses are matched on the parent id, not the caller's id, so users who resolve
                // to the same parent see the same list.
                var parentId = await parentIdHelper.GetParentIdAsync(authUserId);
                // -- Getting Taskned Info -- //


                var response = await _dbContext.ActivityStatuses.Where(a => a.UserId == parentId && a.Name != null)
                    .Select(a => new
                    {
                        Id = a.Id,
                        Name = a.Name,
                    }).ToListAsync();

                // An empty list is reported as 404 with no data rather than as 200 with an empty
                // array.
                if (!response.Any())
                {
                    responseData.StatusCode = 404;
                    responseData.Message = "No status found";
                    return responseData;
                }

                responseData.StatusCode = 200;
                responseData.Data = response;
                return responseData;

            }
            catch (Exception ex)
            {
                // Uses the inner exception's message when there is one, otherwise the outer
                // message.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
        public async Task<ResponseType> GetPipelinesDDL(ModuleAnalyticsFilter dto)
        {
            try
            {
                var userTimezone = _jwtToken.ExtractTimezone();
                var authUserId = _jwtToken.ExtractUserId();
                var parentIdHelper = new ExtractParentId(_dbContext);
                var parentId = await parentIdHelper.GetParentIdAsync(authUserId);
                var GetVisibilityHelper = new GetVisibilityLevel(_dbContext);
                // The visibility level for Module Based Analytics decides whether the caller sees
                // every pipeline of the account or only those linked to them or their teams.
                var visibility = await GetVisibilityHelper.GetVisibilityAsync(authUserId, "Module Based Analytics");
                DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue;
                // A preset filter becomes whole local days, for example Today gives 00:00 to
                // 23:59:59.9999999 in the user's timezone, and both ends are then converted to
                // UTC. The comparison window from GetFilteredDates is discarded.
                if (dto.FilterBy.HasValue)
                {
                    (startDate, endDate, _, _) = GetFilteredDates(dto.FilterBy.Value);
                    startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);
                }
                // A custom range given with both ends replaces any preset range. It snaps to the
                // start of StartDate's day and the last tick of EndDate's day before UTC
                // conversion. With neither supplied, both bounds stay DateTime.MinValue and are
                // passed on unchanged.
                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    startDate = _timezoneHelper.ConvertToUtc(startDate, userTimezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate, userTimezone);
                }

                // Admin
                if (parentId == authUserId || visibility == VisibilityLevel.All)
                {
                    var response = await FetchPipelinesForParent(parentId, startDate, endDate);
                    return response;
                }

                // Manager and User
                var responseChildUser = await FetchPipelinesForChildUser(authUserId, visibility, startDate, endDate);
                return responseChildUser;
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
        private async Task<ResponseType> FetchPipelinesForParent(Guid parentId, DateTime startDate, DateTime endDate)
        {
            var responseData = new ResponseType();

            try
            {
               
                // Only top-level pipelines are filtered by date, and their children are listed
                // whatever their CreatedAt. AsNoTracking applies because the rows are only
                // projected, never updated.
                var pipelines = await _dbContext.Pipelines.AsNoTracking()
                                  .Include(p => p.Children)
                                  .Where(p =>
                                      p.ParentId == null &&  // Only parent pipelines
                                      p.UserId == parentId &&  // Must be created by the given parent user
                                      p.CreatedAt >= startDate &&
                                      p.CreatedAt <= endDate
                                  )
                                  .OrderByDescending(p => p.Children.Any())  // ✅ Parents with children first
                                  .ThenBy(p => p.Name)  // ✅ Then sort by name
                                  .Select(pipeline => new
                                  {
                                      Id = pipeline.Id,
                                      Name = pipeline.Name,
                                      ChildPipelines = pipeline.Children
                                              .Select(child => new { child.Id, child.Name }
                                              )
                                      .ToList()
                                  })
                                  .ToListAsync();

                // No top-level pipeline in the window is reported as 404.
                if (!pipelines.Any())
                {
                    responseData.StatusCode = 404;
                    responseData.Message = "Pipelines not found!";
                    return responseData;
                }
                responseData.StatusCode = 200;
                responseData.Message = "Pipelines fetched successfully!";
                responseData.Data = pipelines;
                return responseData;
            }
            catch (Exception ex)
            {
                responseData.StatusCode = 500;
                responseData.Message = ex.InnerException?.Message ?? ex.Message;
                return responseData;
            }
        }
        private async Task<ResponseType> FetchPipelinesForChildUser(Guid userId, VisibilityLevel visibility, DateTime startDate, DateTime endDate)
        {
            var responseData = new ResponseType();
            try
            {
                var parentIdHelper = new ExtractParentId(_dbContext);
                // Resolves the parent id again from userId; that parent's pipelines are the only
                // ones scanned.
                var parentId = await parentIdHelper.GetParentIdAsync(userId);
                var TeamIds = new List<Guid>();
                // TeamIds stays empty for any level other than Team and is only read when
                // visibility is Team.
                if (visibility == VisibilityLevel.Team)
                {
                    // ✅ Get the team IDs the user belongs to
                    TeamIds = await _dbContext.UserTeams
                        .Where(cu => cu.UserId == userId)
                        .Select(cu => cu.TeamId)
                        .ToListAsync();
                }

                // Loads every pipeline of the account in the window, parents and children alike,
                // with their team and user links. AsSplitQuery sends one SQL query per included
                // collection instead of one joined result. The visibility filtering below then
                // runs in memory on this list.
                var allPipelines = await _dbContext.Pipelines.AsNoTracking().AsSplitQuery()
                  .Include(p => p.PipelineTeams).ThenInclude(p => p.Team)
                  .Include(p => p.PipelineUsers).ThenInclude(p => p.User)
                  .Include(p => p.Children).ThenInclude(c => c.PipelineTeams)
                  .Include(p => p.Children).ThenInclude(p => p.PipelineUsers)
                  .Where(p =>
                      p.UserId == parentId  // Ensure it is created by the same parent
                      && p.CreatedAt >= startDate && p.CreatedAt <= endDate
                  )
                  .ToListAsync();

                // Keeps only top-level pipelines. A parent with children is kept when at least one
                // child is linked to one of the caller's teams (Team) or to the caller directly
                // (other levels), and the parent's own links are then ignored. A parent without
                // children is judged by its own links. Example: a parent linked to the caller
                // whose only child is not linked is dropped.
                var pipelines = allPipelines
                  .Where(p =>
                      p.ParentId == null
                      && (
                          // ✅ Keep if any child matches visibility
                          (p.Children.Any() && p.Children.Any(child => visibility == VisibilityLevel.Team
                              ? child.PipelineTeams.Any(ct => TeamIds.Contains(ct.TeamId))
                              : child.PipelineUsers.Any(cu => cu.UserId == userId)))
                          // ✅ Keep if no children and the pipeline itself matches visibility
                          || (!p.Children.Any() && (visibility == VisibilityLevel.Team
                              ? p.PipelineTeams.Any(pt => TeamIds.Contains(pt.TeamId))
                              : p.PipelineUsers.Any(pu => pu.UserId == userId)))
                      )
                  )
                  .Select(pipeline => new
                  {
                      Id = pipeline.Id,
                      Name = pipeline.Name,
                      ChildPipelines = pipeline.Children
                    .Where(child => visibility == VisibilityLevel.Team
                        ? child.PipelineTeams.Any(ct => TeamIds.Contains(ct.TeamId))
                        : child.PipelineUsers.Any(cu => cu.UserId == userId))
                    .Select(child => new { child.Id, child.Name })
                    .ToList()
                  })
                  .ToList();
                // An empty result after the visibility filter is reported as 404, as in
                // FetchPipelinesForParent.
                if (!pipelines.Any())
                {
                    responseData.StatusCode = 404;
                    responseData.Message = "Pipelines not found!";
                    return responseData;
                }
                responseData.StatusCode = 200;
                responseData.Message = "Pipelines fetched successfully!";
                responseData.Data = pipelines;
                return responseData;
            }
            catch (Exception ex)
            {
                responseData.StatusCode = 500;
                responseData.Message = ex.InnerException?.Message ?? ex.Message;
                return responseData;
            }
        }

        public async Task<ResponseType> GetUsers()
        {
            var responseData = new ResponseType();
            try
            {
                var authUserId = _jwtToken.ExtractUserId();
                var parentIdHelper = new ExtractParentId(_dbContext);
                var parentId = await parentIdHelper.GetParentIdAsync(authUserId);
                var GetVisibilityHelper = new GetVisibilityLevel(_dbContext);
                // Reads the User Based Analytics permission, which GetTeams also reads.
                var visibility = await GetVisibilityHelper.GetVisibilityAsync(authUserId, "User Based Analytics");

                // For the owner or All visibility, the list holds every active user whose ParentId
                // equals the resolved parent id, sorted by name.
                if (parentId == authUserId || visibility == VisibilityLevel.All)
                {
                    var team = await _dbContext.Users
                        .Where(u => u.ParentId == parentId && u.Status == UserStatus.Active)
                        .Select(u => new { u.Id, u.Name })
                        .OrderBy(u => u.Name)  // ✅ Sort users alphabetically
                        .ToArrayAsync();

                    if (team == null)
                    {
                        responseData.StatusCode = StatusCodes.Status404NotFound;
                        responseData.Message = "No Users found";
                        return responseData;
                    }
                    responseData.StatusCode = StatusCodes.Status200OK;
                    responseData.Message = "Users fetched successfully";
                    responseData.Data = team;
                    return responseData;
                }
                else if (visibility == VisibilityLevel.Team)
                {
                    // For Team visibility, the caller's team ids are collected first, then every
                    // active member of those teams.
                    var userTeamIds = await _dbContext.UserTeams
                        .Where(ut => ut.UserId == authUserId)
                        .Select(ut => ut.TeamId)
                        .ToListAsync();

                    // Rows come from UserTeams with one per membership, so a user who shares two
                    // teams with the caller appears twice; the caller is included through their
                    // own memberships.
                    var users = await _dbContext.UserTeams.Include(ut => ut.User)
                        .Where(ut => userTeamIds.Contains(ut.TeamId) && ut.User.Status == UserStatus.Active)
                        .Select(ut => new { Id = ut.User.Id, Name = ut.User.Name })  // ✅ Extract user details
                        .OrderBy(u => u.Name)
                        .ToArrayAsync();

                    if (users == null)
                    {
                        responseData.StatusCode = StatusCodes.Status404NotFound;
                        responseData.Message = "No Users found";
                        return responseData;
                    }

                    responseData.StatusCode = StatusCodes.Status200OK;
                    responseData.Message = "Users fetched successfully";
                    responseData.Data = users;
                    return responseData;
                }
                else
                {
                    // Any other level returns only the caller, as a single object rather than an
                    // array, with no Status check.
                    var user = await _dbContext.Users
                        .Where(u => u.Id == authUserId).Select(u => new { u.Id, u.Name })
                        .FirstOrDefaultAsync();

                    if (user == null)
                    {
                        responseData.StatusCode = StatusCodes.Status404NotFound;
                        responseData.Message = "No Users found";
                        return responseData;
                    }
                    responseData.StatusCode = StatusCodes.Status200OK;
                    responseData.Message = "Users fetched successfully";
                    responseData.Data = user;
                    return responseData;
                }
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        public async Task<ResponseType> GetTeams()
        {
            var responseData = new ResponseType();
            try
            {
                var authUserId = _jwtToken.ExtractUserId();
                var parentIdHelper = new ExtractParentId(_dbContext);
                var parentId = await parentIdHelper.GetParentIdAsync(authUserId);

                var GetVisibilityHelper = new GetVisibilityLevel(_dbContext);
                // Team visibility is read from the User Based Analytics permission, the same one
                // GetUsers reads.
                var visibility = await GetVisibilityHelper.GetVisibilityAsync(authUserId, "User Based Analytics");

                // For the owner or All visibility, the list holds the teams whose UserId is the
                // resolved parent id.
                if (parentId == authUserId || visibility == VisibilityLevel.All)
                {
                    var teams = await _dbContext.Teams
                        .Where(u => u.UserId == parentId)
                        .Select(u => new { u.Id, u.Name })  // ✅ Ensure these fields exist in Team table
                        .OrderBy(u => u.Name)  // ✅ Sort teams alphabetically
                        .ToArrayAsync();

                    if (teams == null)
                    {
                        responseData.StatusCode = StatusCodes.Status404NotFound;
                        responseData.Message = "No Teams found";
                        return responseData;
                    }
                    responseData.StatusCode = StatusCodes.Status200OK;
                    responseData.Message = "Teams fetched successfully";
                    responseData.Data = teams;
                    return responseData;
                }
                else if (visibility == VisibilityLevel.Team || visibility == VisibilityLevel.Self)
                {
                    var teams = await _dbContext.UserTeams.Include(u => u.Team)
                        .Where(u => u.UserId == authUserId)
                        .Select(u => new { u.Team.Id, u.Team.Name })  // ✅ Ensure these fields exist in Team table
                        .OrderBy(u => u.Name)  // ✅ Sort teams alphabetically
                        .ToArrayAsync();

                    if (teams == null)
                    {
                        responseData.StatusCode = StatusCodes.Status404NotFound;
                        responseData.Message = "No Teams found";
                        return responseData;
                    }
                    responseData.StatusCode = StatusCodes.Status200OK;
                    responseData.Message = "Teams fetched successfully";
                    responseData.Data = teams;
                    return responseData;
                }
                else
                {
                    // Any other visibility level gets 404 without a team query.
                    responseData.StatusCode = StatusCodes.Status404NotFound;
                    responseData.Message = "No teams found";
                }

                return responseData;
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
    }
}
