/*
 * Reports activity counts and lists for the account that the calling user's token resolves to.
 * Both methods turn the token's user id into an owner id and call
 * GetOrCreateDefaultActivityStatusesAsync for that owner. They then query that owner's non-deleted
 * activities without change tracking. GetActivityStatistics loads them all into memory, shifts
 * their dates into the user's timezone and counts them by status name and due day.
 * GetClosedActivities counts in the database by the closed status id and can also list those
 * activities. Each returns a ResponseType with 200, or 500 and an exception message.
 */
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Threading.Tasks;
using Activity = obnora.Models.Activity;
using ActivityStatusType = obnora.Utils.Enums.ActivityStatusType;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public partial class ActivityRepo : IActivitiesRepo
    {
        /// <summary>
        /// Alias so the methods below read through the same context instance as _dbContext.
        /// </summary>
        private DatabaseContext _context => _dbContext;

        // NEW METHOD: Get Activity Statistics
        /// <summary>
        /// GET ACTIVITY STATISTICS (OVERDUE, NOT OVERDUE, OPEN, CLOSED, etc.)
        /// </summary>
        public async Task<ResponseType> GetActivityStatistics(ActivityFilterNew activityFilterNew)
        {
            Guid parentId;
            string userTimezone = string.Empty;
            DateTime currentDate;
            string userDateFormat = string.Empty;
            var response = new ResponseType();

            try
            {
                Guid userId = _jwtToken.ExtractUserId();

                ExtractParentId parentIdHelper = new(_context);
                // Activities are matched on this resolved id, not on userId, so results cover
                // whichever owner the helper maps the caller to.
                parentId = await parentIdHelper.GetParentIdAsync(userId);

                // Fetch user preferences
                userTimezone = _jwtToken.ExtractTimezone();
                userDateFormat = _jwtToken.ExtractDateFormat();

                // Time of day is dropped, so overdue means an earlier local calendar day: an
                // activity due earlier today in the user's timezone is still not overdue.
                currentDate = _timezoneHelper.ConvertToLocalTime(DateTime.UtcNow, userTimezone).Date;

                var (openStatus, closedStatus) = await GetOrCreateDefaultActivityStatusesAsync(parentId);

                var allActivitiesQuery = _context.Activities
                    .AsNoTracking()
                    .Include(a => a.ActivityStatus)
                    .Where(a =>  (a.UserId == parentId) && !a.IsDeleted);

                // Everything after this point runs in memory over the owner's full activity set.
                var allActivities = await allActivitiesQuery.ToListAsync();
                // Dates are overwritten with local time before any comparison, so both the due-day
                // tests and the formatted DueDate use the user's calendar day.
                allActivities.ForEach(a => a.Date = _timezoneHelper.ConvertToLocalTime(a.Date, userTimezone));
                // Filter out closed activities for overdue calculations
                var nonClosedActivities = allActivities
                    .Where(a => a.ActivityStatus == null || a.ActivityStatus.Name.ToLower() != "closed")
                    .ToList();

                // Calculate statistics
                int overdueCount = nonClosedActivities.Count(a => a.Date.Date < currentDate);
                // Every non-closed activity lands in exactly one of these two counts, including
                // activities with no status or with a status named neither open nor closed.
                int notOverdueCount = nonClosedActivities.Count(a => a.Date.Date >= currentDate);
                // Total includes closed activities, unlike the two counts above.
                int totalCount = allActivities.Count;

                // Calculate OPEN and CLOSED statistics
                int openCount = allActivities.Count(a => a.ActivityStatus != null && 
                                                        a.ActivityStatus.Name.ToLower() == "open");
                // Name matching ignores case. Activities with other status names or no status
                // count as neither open nor closed, so OpenCount plus ClosedCount can be below
                // TotalCount.
                int closedCount = allActivities.Count(a => a.ActivityStatus != null && 
                                                          a.ActivityStatus.Name.ToLower() == "closed");

                // Only activities whose status is named open are listed, a narrower set than the
                // one used for the overdue counts.
                var openActivities = allActivities
                    .Where(a => a.ActivityStatus != null && a.ActivityStatus.Name.ToLower() == "open")
                    .ToList();

                // Apply filter for OPEN activities
                var filteredOpenActivities = openActivities.AsQueryable();
                // The filter narrows only the returned list; every count above is already fixed.
                // Any enum value without a case here leaves the list unfiltered.
                switch (activityFilterNew)
                {
                    case ActivityFilterNew.OverDueActivities:
                        filteredOpenActivities = filteredOpenActivities.Where(a => a.Date.Date < currentDate);
                        break;
                    case ActivityFilterNew.NotOverDueActivities:
                        filteredOpenActivities = filteredOpenActivities.Where(a => a.Date.Date >= currentDate);
                        break;
                    case ActivityFilterNew.AllActivities:
                        break;
                }

                // DueDate uses the format string from the token, and a null DueTime becomes an
                // empty string.
                var openActivityDtos = filteredOpenActivities
                    .Select(a => new ActivityListItemDto
                    {
                        ActivityId = a.Id,
                        ActivityName = a.Name,
                        DueDate = a.Date.ToString(userDateFormat),
                        Description = a.Description,
                        DueTime = a.DueTime ?? string.Empty,
                        Status = a.ActivityStatus != null ? new StatusDto
                        {
                            Id = a.ActivityStatus.Id,
                            Name = a.ActivityStatus.Name,
                            Color = a.ActivityStatus.Color,
                            Type = a.ActivityStatus.StatusType.ToString()
                        } : null
                    })
                    .ToList();

                var result = new ActivityStatisticsDto
                {
                    OverdueCount = overdueCount,
                    NotOverdueCount = notOverdueCount,
                    TotalCount = totalCount,
                    OpenCount = openCount,
                    ClosedCount = closedCount,
                    OpenActivities = openActivityDtos
                };

                response.Data = result;
                response.StatusCode = 200;
                response.Message = "Activity statistics retrieved successfully!";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // Reports the inner exception's message when there is one, else the exception's
                // own message.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }


        // NEW METHOD: Get Closed Activities with optional activity details
        /// <summary>
        /// GET CLOSED ACTIVITIES WITH COUNT AND OPTIONAL ACTIVITY DETAILS
        /// </summary>
        public async Task<ResponseType> GetClosedActivities(bool showAllClosed)
        {
            Guid parentId;
            ActivityStatus closedStatus;
            string userTimezone;
            string userDateFormat;
            var response = new ResponseType();

            try
            {
                Guid userId = _jwtToken.ExtractUserId();

                ExtractParentId parentIdHelper = new(_context);
                parentId = await parentIdHelper.GetParentIdAsync(userId);


                userTimezone = _jwtToken.ExtractTimezone();
                userDateFormat = _jwtToken.ExtractDateFormat();

                // The closed status id returned here is what the query filters on, so only
                // activities linked to this exact status record count. This differs from the
                // name-based match in GetActivityStatistics.
                var (openStatus, closedStatusLocal) = await GetOrCreateDefaultActivityStatusesAsync(parentId);
                closedStatus = closedStatusLocal;

                // Base query for closed activities
                var activitiesQuery = _context.Activities
                    .AsNoTracking()
                    .Include(a => a.ActivityStatus)
                    .Where(a => (a.UserId == parentId) 
                                && !a.IsDeleted && (a.ActivityStatusId == closedStatus.Id));

                // The count runs in the database. When showAllClosed is true, the same query runs
                // a second time to load the rows.
                var closedCount = await activitiesQuery.CountAsync();

                // Stays null when showAllClosed is false, so the response carries a null list
                // rather than an empty one.
                List<ActivityListItemDto>? closedActivities = null;
                if (showAllClosed)
                {
                    var activities = await activitiesQuery.ToListAsync();
                    // Converted before formatting so DueDate shows the user's local day.
                    activities.ForEach(a => a.Date = _timezoneHelper.ConvertToLocalTime(a.Date, userTimezone));
                    // Unlike the open list, DueTime is passed through unchanged and may be null.
                    closedActivities = activities
                        .Select(a => new ActivityListItemDto
                        {
                            ActivityId = a.Id,
                            ActivityName = a.Name,
                            DueDate = a.Date.ToString(userDateFormat),
                            DueTime =a.DueTime,
                            Description = a.Description,
                            Status = a.ActivityStatus == null ? null : new StatusDto()
                            {
                                Id = a.ActivityStatus.Id,
                                Name = a.ActivityStatus.Name,
                                Color = a.ActivityStatus.Color,
                                Type = a.ActivityStatus.StatusType.ToString()
                            }
                        })
                        .ToList();
                }

                var result = new ClosedActivitiesResponseDto
                {
                    ClosedCount = closedCount,
                    ClosedActivities = closedActivities
                };

                response.Data = result;
                response.StatusCode = 200;
                response.Message = "Closed activities retrieved successfully!";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
