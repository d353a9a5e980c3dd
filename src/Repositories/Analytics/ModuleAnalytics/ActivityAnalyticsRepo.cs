/*
 * Produces activity analytics for the signed-in user: counts of total, deal-less, overdue,
 * completed and status-less activities, a per-user activity ranking, and a list of recent
 * activities. Each public method turns a ModuleAnalyticsFilter into a date range, either from a
 * preset through the shared analytics repo or from explicit start and end dates. It then wraps the
 * result of a private query method in a ResponseType, with 200 on success and 500 carrying the
 * exception message on failure. Each private method reads the user id and timezone from the token,
 * resolves the parent account and the module analytics visibility level, and converts the range to
 * UTC. It then queries one of three scopes: the whole parent account, the caller's teams, or the
 * caller alone.
 */
using obnora.Configurations;
using obnora.DTO.Analytics.Module.Activity;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Enums;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Analytics.Module.Deal;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    /// <summary>
    /// Every query reads identity and timezone from the current request's token, so results depend
    /// on who is calling rather than on any state held by the instance.
    /// </summary>
    public class ActivityAnalyticsRepo : IActivityAnalyticsRepo
    {
        private readonly DatabaseContext _dbContext;
        /// <summary>
        /// Source of the caller's user id and timezone for every query in this class.
        /// </summary>
        private readonly IJwtToken _jwtToken;
        /// <summary>
        /// Converts range bounds from the user's timezone to UTC before querying, and activity
        /// dates back to local time after loading.
        /// </summary>
        private readonly ITimezoneHelper _timezoneHelper;
        /// <summary>
        /// Supplies preset date ranges, previous-period ranges and the percentage change used by
        /// GetActivitiesCount.
        /// </summary>
        private readonly IAnalyticsSharedRepo _analyticsSharedRepo;

        /// <summary>
        /// The parent-id and visibility helpers are not injected here; each query method creates
        /// them per call from the same DatabaseContext.
        /// </summary>
        public ActivityAnalyticsRepo(DatabaseContext _dbContext, IJwtToken _jwtToken, ITimezoneHelper _timezoneHelper, IAnalyticsSharedRepo _analyticsSharedRepo)
        {

            this._dbContext = _dbContext;
            this._jwtToken = _jwtToken;
            this._timezoneHelper = _timezoneHelper;
            this._analyticsSharedRepo = _analyticsSharedRepo;
        }

        /// <summary>
        /// Returns current and previous values for four activity counts, each paired with a
        /// percentage change computed by the shared repo.
        /// </summary>
        public async Task<ResponseType> GetActivitiesCount(ModuleAnalyticsFilter dto)
        {
            try
            {
                DateTime start_date = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;
                DateTime previousStartDate = DateTime.MinValue;
                DateTime previousEndDate = DateTime.MinValue;

                // A preset filter supplies both the current range and the previous period to
                // compare against.
                if (dto.FilterBy != null)
                {
                    (start_date, endDate, previousStartDate, previousEndDate) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);
                }

                // Explicit dates are applied after the preset, so when both are given the explicit
                // range wins. If neither is given, all four dates stay at DateTime.MinValue.
                if (dto.StartDate != null && dto.EndDate != null)
                {
                    TimeSpan currentTime = DateTime.Now.TimeOfDay;
                    // Drops the time of day, so a start on day D at 14:30 becomes D at midnight.
                    start_date = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    // Moves to the last tick of the end day, so an end date on day E covers E up
                    // to 23:59:59.9999999.
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    // Calculate Previous Period based on Selected Date Range
                    (previousStartDate, previousEndDate) = _analyticsSharedRepo.GetPreviousPeriod(start_date, endDate);
                }

                // The two periods are counted by separate calls, and each call re-reads the token
                // and reloads the parent id and visibility.
                ActivityCountDto current = await CountDealsAndActivities(start_date, endDate);
                ActivityCountDto previous = await CountDealsAndActivities(previousStartDate, previousEndDate);

                // Each of the four keys carries Current, Previous and Percentage, with the
                // percentage computed from the same pair of counts.
                var data = new
                {
                    TotalActivities = new
                    {
                        Current = current.TotalActivities,
                        Previous = previous.TotalActivities,
                        Percentage = _analyticsSharedRepo.CalculateProgressPercentage(current.TotalActivities, previous.TotalActivities)
                    },
                    ActivitiesWithoutDeals = new
                    {
                        Current = current.ActivitiesWithoutDeals,
                        Previous = previous.ActivitiesWithoutDeals,
                        Percentage = _analyticsSharedRepo.CalculateProgressPercentage(current.ActivitiesWithoutDeals, previous.ActivitiesWithoutDeals)
                    },
                    OverdueActivities = new
                    {
                        Current = current.OverdueActivities,
                        Previous = previous.OverdueActivities,
                        Percentage = _analyticsSharedRepo.CalculateProgressPercentage(current.OverdueActivities, previous.OverdueActivities)
                    },
                    CompletedActivities = new
                    {
                        Current = current.CompletedActivities,
                        Previous = previous.CompletedActivities,
                        Percentage = _analyticsSharedRepo.CalculateProgressPercentage(current.CompletedActivities, previous.CompletedActivities)
                    }
                };

                return new ResponseType()
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = data
                };
            }
            catch (Exception ex)
            {
                // Any failure, whether in the shared repo or in the database queries, becomes a
                // 500 whose message is the inner exception's message when one exists.
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }

        /// <summary>
        /// Loads the in-range activities for the caller's scope and then counts them in memory. One
        /// activity can fall into several counts at once, such as deal-less and overdue.
        /// </summary>
        private async Task<ActivityCountDto> CountDealsAndActivities(DateTime startDate, DateTime endDate)
        {
            // Token values are read inside the method, so the timezone and user id come from the
            // current request.
            string userTimezone = _jwtToken.ExtractTimezone();
            Guid authUserId = _jwtToken.ExtractUserId();
            ExtractParentId _extractParentId = new ExtractParentId(_dbContext);
            Guid parentId = await _extractParentId.GetParentIdAsync(authUserId);
            // Visibility is looked up for the module based analytics permission and decides which
            // of the three queries runs.
            RoleEnums.VisibilityLevel visibility = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Module Based Analytics");

            // Bounds are first normalised to whole days and then converted from the user's
            // timezone, so the comparisons with CreatedAt and UpdatedAt use UTC bounds.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            // Fetch User Data Based on Visibility
            List<Models.Activity> currentUserActivities = new List<Models.Activity>();

            // A caller who is their own parent, or who has All visibility, sees every activity
            // owned by the parent account, matched by UserId.
            if (parentId == authUserId || visibility == RoleEnums.VisibilityLevel.All)
            {
                // An activity is in range if it was created or updated within the bounds, so an
                // older activity edited during the range is counted too.
                currentUserActivities = await _dbContext.Activities
                    .Include(a => a.ActivityStatus)
                    .Include(a => a.Deal)
                    .Where(a => a.UserId == parentId &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .ToListAsync();
            }
            else if (visibility == RoleEnums.VisibilityLevel.Team)
            {
                // The caller's team ids are loaded first, so the activity query can test team
                // membership against a fixed list.
                List<Guid> userTeamIds = await _dbContext.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();

                // Team scope keeps activities that have at least one assigned user who is either
                // the caller or a member of any of the caller's teams.
                currentUserActivities = await _dbContext.Activities
                    .Include(a => a.ActivityStatus)
                    .Include(a => a.Deal)
                    .Include(a => a.ActivityUsers)
                    .Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId || _dbContext.UserTeams.Any(ut => ut.UserId == au.UserId && userTeamIds.Contains(ut.TeamId))) &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .ToListAsync();
            }
            else
            {
                // The default scope keeps only activities the caller is assigned to.
                currentUserActivities = await _dbContext.Activities
                    .Include(a => a.ActivityStatus)
                    .Include(a => a.Deal)
                    .Include(a => a.ActivityUsers)
                    .Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId) &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .ToListAsync();
            }

            // Activity dates are shifted to the user's timezone in memory, so the overdue check
            // below compares local calendar days.
            currentUserActivities.ForEach(a => a.Date = _timezoneHelper.ConvertToLocalTime(a.Date, userTimezone));

            // With nothing loaded, every count is zero.
            if (!currentUserActivities.Any())
            {
                return new ActivityCountDto
                {
                    TotalActivities = 0,
                    ActivitiesWithoutDeals = 0,
                    OverdueActivities = 0,
                    CompletedActivities = 0
                };
            }

            // Overdue means the local activity date is before today and the status is either
            // missing or Active, so an activity with no status can be overdue but is never
            // completed. Completed requires a Closed status.
            ActivityCountDto result = new ActivityCountDto()
            {
                TotalActivities = currentUserActivities.Count(),
                ActivitiesWithoutDeals = currentUserActivities.Count(a => a.Deal == null),
                OverdueActivities = currentUserActivities.Count(a => a.Date.Date < DateTime.Today && (a.ActivityStatus == null || a.ActivityStatus.StatusType == ActivityStatusType.Active)),
                CompletedActivities = currentUserActivities.Count(a => a.ActivityStatus != null && a.ActivityStatus.StatusType == ActivityStatusType.Closed)
            };

            return result;
        }

        #region Overview

        #region ActivitiesWithoutStatus
        /// <summary>
        /// Returns a single number: the in-range activities with no status attached. Unlike
        /// GetActivitiesCount, it has no previous-period comparison.
        /// </summary>
        public async Task<ResponseType> GetActivitiesWithoutStatus(ModuleAnalyticsFilter dto)
        {
            try
            {
                DateTime start_date = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;

                // Only the current range of the preset is kept, and its previous-period values are
                // discarded.
                if (dto.FilterBy != null)
                {
                    (start_date, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);
                }

                if (dto.StartDate != null && dto.EndDate != null)
                {
                    TimeSpan currentTime = DateTime.Now.TimeOfDay;
                    start_date = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                }

                // The range is passed as local dates, and the private method converts it to UTC.
                int data = await ActivitiesWithoutStatus(start_date, endDate);

                return new ResponseType()
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = data
                };
            }
            catch (Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }

        /// <summary>
        /// Counts in the database with CountAsync instead of loading rows. It uses the same three
        /// scopes and the same created-or-updated range test as CountDealsAndActivities, plus a
        /// missing-status condition.
        /// </summary>
        private async Task<int> ActivitiesWithoutStatus(DateTime startDate, DateTime endDate)
        {
            string userTimezone = _jwtToken.ExtractTimezone();
            Guid authUserId = _jwtToken.ExtractUserId();
            ExtractParentId _extractParentId = new ExtractParentId(_dbContext);
            Guid parentId = await _extractParentId.GetParentIdAsync(authUserId);
            RoleEnums.VisibilityLevel visibility = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Module Based Analytics");

            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            int result = 0;

            if (parentId == authUserId || visibility == RoleEnums.VisibilityLevel.All)
            {
                int response = await _dbContext.Activities
                    .Include(a => a.ActivityStatus)
                    .Where(a => a.UserId == parentId &&
                                a.ActivityStatus == null &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .CountAsync();

                result = response;
            }
            else if (visibility == RoleEnums.VisibilityLevel.Team)
            {
                List<Guid> userTeamIds = await _dbContext.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();

                int response = await _dbContext.Activities
                    .Include(a => a.ActivityStatus)
                    .Include(a => a.Deal)
                    .Include(a => a.ActivityUsers)
                    .Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId || _dbContext.UserTeams.Any(ut => ut.UserId == au.UserId && userTeamIds.Contains(ut.TeamId))) &&
                                a.ActivityStatus == null &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .CountAsync();

                result = response;
            }
            else
            {
                int response = await _dbContext.Activities
                    .Include(a => a.ActivityStatus)
                    .Include(a => a.Deal)
                    .Include(a => a.ActivityUsers)
                    .Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId) &&
                                a.ActivityStatus == null &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .CountAsync();

                result = response;
            }

            return result;
        }
        #endregion

        #region MostActivitiesByUsers
        /// <summary>
        /// Returns a ranking of users by activity count as three parallel lists: first initial,
        /// full name and count.
        /// </summary>
        public async Task<ResponseType> GetMostActivitiesByUsers(ModuleAnalyticsFilter dto)
        {
            try
            {
                DateTime start_date = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    (start_date, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);
                }

                if (dto.StartDate != null && dto.EndDate != null)
                {
                    TimeSpan currentTime = DateTime.Now.TimeOfDay;
                    start_date = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                }

                // Tuple deconstruction maps the private method's lists onto the label, sublabel
                // and data keys of the response.
                var (labels, data, sublabels) = await MostActivitiesByUsers(start_date, endDate);

                return new ResponseType()
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = new
                    {
                        label = labels,
                        sublabel = sublabels,
                        data = data,
                    }
                };
            }
            catch (Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }

        /// <summary>
        /// Loads in-range activities with their assigned users, then groups the assignments by user
        /// name in memory. Each assignment counts once, so an activity with two users adds one to
        /// each, and two users who share a name fall into one group.
        /// </summary>
        private async Task<(List<string> labels, List<int> data, List<string> sublabels)> MostActivitiesByUsers(DateTime startDate, DateTime endDate)
        {
            string userTimezone = _jwtToken.ExtractTimezone();
            Guid authUserId = _jwtToken.ExtractUserId();
            ExtractParentId _extractParentId = new ExtractParentId(_dbContext);
            Guid parentId = await _extractParentId.GetParentIdAsync(authUserId);
            RoleEnums.VisibilityLevel visibility = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Module Based Analytics");

            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            List<string> result = new List<string>();
            List<string> sublabel = new List<string>();
            List<int> data = new List<int>();

            if (parentId == authUserId || visibility == RoleEnums.VisibilityLevel.All)
            {
                var response = await _dbContext.Activities
                    .Include(a => a.ActivityUsers)
                        .ThenInclude(au => au.User)
                    .Where(a => a.UserId == parentId &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .ToListAsync();

                // Example: one activity assigned to U1 and U2 and another assigned to U1 alone
                // give U1 with 2 and U2 with 1, in that order. Only the ten largest groups are
                // kept.
                var tagDistribution = response
                    .SelectMany(a => a.ActivityUsers)
                    .GroupBy(au => au.User.Name)
                    .OrderByDescending(g => g.Count())
                    .Take(10)
                    .ToList();

                // The three lists are built from the same ordered groups, so index i in each list
                // refers to the same user.
                result = tagDistribution.Select(g => g.Key.Substring(0, 1)).ToList();
                data = tagDistribution.Select(g => g.Count()).ToList();
                sublabel = tagDistribution.Select(g => g.Key).ToList();
            }
            else if (visibility == RoleEnums.VisibilityLevel.Team)
            {
                List<Guid> userTeamIds = await _dbContext.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();

                var response = await _dbContext.Activities
                    .Include(a => a.ActivityUsers)
                        .ThenInclude(au => au.User)
                    .Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId || _dbContext.UserTeams.Any(ut => ut.UserId == au.UserId && userTeamIds.Contains(ut.TeamId))) &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .ToListAsync();

                // In team scope every user assigned to a matching activity is counted, including
                // users outside the caller's teams. Null users are skipped before grouping.
                var tagDistribution = response
                    .SelectMany(a => a.ActivityUsers.Select(au => au.User))
                    .Where(u => u != null)
                    .GroupBy(u => u.Name)
                    .OrderByDescending(g => g.Count())
                    .Take(10)
                    .ToList();

                result = tagDistribution.Select(g => g.Key.Substring(0, 1)).ToList();
                data = tagDistribution.Select(g => g.Count()).ToList();
                sublabel = tagDistribution.Select(g => g.Key).ToList();
            }
            else
            {
                var response = await _dbContext.Activities
                    .Include(a => a.ActivityUsers)
                        .ThenInclude(au => au.User)
                    .Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId) &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .ToListAsync();

                // The caller-only branch keeps every group, without the top-ten cut used by the
                // other scopes.
                var tagDistribution = response
                    .SelectMany(a => a.ActivityUsers)
                    .GroupBy(au => au.User.Name)
                    .OrderByDescending(g => g.Count())
                    .ToList();

                result = tagDistribution.Select(g => g.Key.Substring(0, 1)).ToList();
                data = tagDistribution.Select(g => g.Count()).ToList();
                sublabel = tagDistribution.Select(g => g.Key).ToList();
            }

            return (result, data, sublabel);
        }
        #endregion

        #region Timeline

        #region RecentActivities
        /// <summary>
        /// Returns the in-range activities as name, status name and creation time, optionally
        /// narrowed to one status.
        /// </summary>
        public async Task<ResponseType> GetRecentActivities(ModuleAnalyticsFilter dto)
        {
            try
            {
                DateTime start_date = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    (start_date, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);
                }

                if (dto.StartDate != null && dto.EndDate != null)
                {
                    TimeSpan currentTime = DateTime.Now.TimeOfDay;
                    start_date = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                }

                // statusId is passed through as a string, and parsing happens inside the query.
                var data = await RecentActivities(start_date, endDate, dto.statusId);

                return new ResponseType()
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = data
                };
            }
            catch (Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }

        /// <summary>
        /// Builds one IQueryable in three scoped variants, adds the optional status filter, and
        /// projects to RecentActivityDto in the database. It returns every match newest first, with
        /// no paging.
        /// </summary>
        private async Task<List<RecentActivityDto>> RecentActivities(DateTime startDate, DateTime endDate, string? statusId)
        {
            string userTimezone = _jwtToken.ExtractTimezone();
            Guid authUserId = _jwtToken.ExtractUserId();
            ExtractParentId _extractParentId = new ExtractParentId(_dbContext);
            Guid parentId = await _extractParentId.GetParentIdAsync(authUserId);
            RoleEnums.VisibilityLevel visibility = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Module Based Analytics");

            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            // AsNoTracking is used because the rows are only read and projected.
            var query = _dbContext.Activities.AsNoTracking().Include(a => a.ActivityStatus).AsQueryable();

            if (parentId == authUserId || visibility == RoleEnums.VisibilityLevel.All)
            {
                // Only activities that have a status are listed, so the status name in the
                // projection has a row to come from.
                query = query
                    .Where(a => a.UserId == parentId &&
                                a.ActivityStatus != null &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .OrderByDescending(a => a.CreatedAt);
            }
            else if (visibility == RoleEnums.VisibilityLevel.Team)
            {
                List<Guid> userTeamIds = await _dbContext.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();

                query = query
                    .Include(a => a.ActivityUsers)
                    .Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId || _dbContext.UserTeams.Any(ut => ut.UserId == au.UserId && userTeamIds.Contains(ut.TeamId))) &&
                                a.ActivityStatus != null &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) ||
                                 (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                    .OrderByDescending(a => a.CreatedAt);
            }
            else
            {
                // The caller-only scope tests CreatedAt alone. An activity created before the
                // range but updated within it is left out here, while the other two scopes include
                // it.
                query = query
                    .Include(a => a.ActivityUsers)
                    .Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId) &&
                                a.ActivityStatus != null &&
                                ((a.CreatedAt >= startDate && a.CreatedAt <= endDate)))
                    .OrderByDescending(a => a.CreatedAt);
            }

            // Apply statusId filter only if it's not null or empty
            if (!string.IsNullOrEmpty(statusId))
            {
                // The filter is added after ordering, and the final query still returns rows
                // newest first. A statusId that is not a valid Guid makes Guid.Parse throw, and
                // the caller's catch turns that into a 500.
                query = query.Where(a => a.ActivityStatusId == Guid.Parse(statusId));
            }

            // Any runs a separate existence query before the main one, and when nothing matches an
            // empty list is returned.
            if (!query.Any())
            {
                return new List<RecentActivityDto>();
            }

            // Select the filtered activities directly from the database
            var result = await query
                .Select(a => new RecentActivityDto
                {
                    ActivityName = a.Name,
                    Status = a.ActivityStatus.Name,
                    CreatedOn = a.CreatedAt
                })
                .ToListAsync();

            return result;
        }
        #endregion

        #endregion
        #endregion

    }
}
