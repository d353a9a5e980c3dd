/*
 * Creates and updates sales activities inside database transactions, narrows activity queries by
 * date window or status, keeps the user assignments linking activities to users, and lists
 * pipelines with their deals. CreateActivity and UpdateActivity read the timezone and user id from
 * the JWT claims and turn the entered date into UTC at the start of that local day. They save the
 * activity, replace its user assignments, and write HTML log entries for the activity and, when a
 * deal is linked, for the deal. Only then do they commit; any exception rolls the transaction back
 * and becomes a 500 response. The helpers each call SaveChangesAsync on their own, so grouping
 * their work into one unit depends on the caller's transaction.
 */
using obnora.Configurations;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Models;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.Responses;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Net;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public partial class ActivityRepo : IActivitiesRepo
    {
        /// <summary>
        /// Aliases the _jwt and _dbContext members under the names the rest of this part uses.
        /// </summary>
        private IJwtToken _jwtToken => _jwt;
        private DatabaseContext _databaseContext => _dbContext;

        #region filter activities
        /// <summary>
        /// Builds local calendar days in the user's timezone, converts their boundaries back to
        /// UTC, and compares the stored UTC Date against half-open windows. A null filter returns
        /// the query untouched.
        /// </summary>
        private IQueryable<Activity> ApplyFilters(IQueryable<Activity> activitiesQuery, ActivityFilter? filterBy)
        {
            if (filterBy == null) return activitiesQuery;

            var userTimezone = _jwtToken.ExtractTimezone();
            string dateformat = _jwtToken.ExtractDateFormat();
            var timeformat = _jwtToken.ExtractTimeFormat();

            activitiesQuery.ToList().ForEach(x => x.Date = _timezoneHelper.ConvertToLocalTime(x.Date, userTimezone));
            // Takes only the local calendar date, so every boundary below starts at local
            // midnight.
            var today = _timezoneHelper.ConvertToLocalTime(DateTime.UtcNow, userTimezone).Date;
            var yesterday = today.AddDays(-1).Date;
            var tomorrow = today.AddDays(1).Date;
            // DayOfWeek counts Sunday as 0, so weeks run Sunday to Saturday; a Wednesday the 12th
            // subtracts 3 and gives Sunday the 9th.
            var startOfWeek = today.AddDays(-(int)today.DayOfWeek);
            var endOfWeek = startOfWeek.AddDays(7).AddSeconds(-1);
            // If ConvertToUtc shifts local midnight by the zone offset, a zone two hours ahead of
            // UTC gives a window for the local 10th that starts at 22:00 UTC on the 9th.
            var yesterdayUtc = _timezoneHelper.ConvertToUtc(yesterday, userTimezone);
            var todayUtc = _timezoneHelper.ConvertToUtc(today, userTimezone);
            var tomorrowUtc = _timezoneHelper.ConvertToUtc(tomorrow, userTimezone);
            // Midnight after tomorrow is the exclusive upper bound of the Tomorrow window.
            var dayAfterTomorrowUtc = _timezoneHelper.ConvertToUtc(tomorrow.AddDays(1), userTimezone);
            var startOfWeekUtc = _timezoneHelper.ConvertToUtc(startOfWeek, userTimezone);
            var endOfWeekUtc = _timezoneHelper.ConvertToUtc(startOfWeek.AddDays(7), userTimezone);
            // Each window includes its start and excludes its end, so an activity at exactly local
            // midnight falls into one day only. Overdue has no lower bound and keeps anything
            // before today whose status is missing or Active. Filter values not matched here leave
            // the query unchanged.
            activitiesQuery = filterBy switch
            {
                ActivityFilter.Yesterday => activitiesQuery.Where(a => a.Date >= yesterdayUtc && a.Date < todayUtc),
                ActivityFilter.Today => activitiesQuery.Where(a => a.Date >= todayUtc && a.Date < tomorrowUtc),
                ActivityFilter.Tomorrow => activitiesQuery.Where(a => a.Date >= tomorrowUtc && a.Date < dayAfterTomorrowUtc),
                ActivityFilter.CurrentWeek => activitiesQuery.Where(a => a.Date >= startOfWeekUtc && a.Date < endOfWeekUtc),
                ActivityFilter.Overdue => activitiesQuery.Where(a => a.Date < todayUtc &&(a.ActivityStatus==null || (a.ActivityStatus.StatusType == ActivityStatusType.Active))),
                _ => activitiesQuery, // No filter
            };
            return activitiesQuery;
        }
        #endregion
        #region apply status filter from the overdue filter

        /// <summary>
        /// Guid.Empty selects activities with no status at all. Any other id selects only that
        /// status, and the null check keeps activities without a status out of the comparison.
        /// </summary>
        private IQueryable<Activity> ApplyStatusFilter(IQueryable<Activity> activitiesQuery, Guid statusId)
        {
            // Apply the status filter
            if (statusId == Guid.Empty)
            {
                return activitiesQuery = activitiesQuery.Where(activity => activity.ActivityStatus == null);
            }
            else
            {
                return activitiesQuery = activitiesQuery.Where(activity => activity.ActivityStatus != null && activity.ActivityStatus.Id == statusId);
            }

        }
        #endregion
        #region  CreateActivity
        /// <summary>
        /// Runs the create flow: it resolves the parent id, saves the activity, assigns users if
        /// any were sent, writes the activity log, writes a deal log when a deal id was given, and
        /// then commits.
        /// </summary>
        public async Task<ResponseType> CreateActivity(CreateActivityDto request)
        {
            // Keeps the saves made on this context by CreateNewActivity and AssignActivityToUsers
            // together, so a failure in a later step undoes them.
            using var transaction = await _databaseContext.Database.BeginTransactionAsync();
            try
            {
                var userTimezone = _jwtToken.ExtractTimezone();
                var dateformat = _jwtToken.ExtractDateFormat();
                var timeformat = _jwtToken.ExtractTimeFormat();
                var currencyFormat = _jwtToken.ExtractCurrency();
                var authUserId = _jwtToken.ExtractUserId();
                // The user is only needed for the name in the log text. A missing user leaves that
                // name empty instead of throwing.
                User? user = await _databaseContext.Users.Where(u => u.Id == authUserId).FirstOrDefaultAsync();
                var extractParentId = new ExtractParentId(_databaseContext);
                // The parent id, not the caller's id, is what CreateNewActivity receives as its
                // authUserId argument. It therefore becomes CreatedById and UserId and keys the
                // default status lookup.
                Guid parentId = await extractParentId.GetParentIdAsync(authUserId);
                Guid companyId = parentId;
                var newActivity = await CreateNewActivity(request, userTimezone, parentId);
                // A null or empty list skips assignment, so a new activity can start with no
                // users.
                if (request.userIds?.Any() == true) await AssignActivityToUsers(request.userIds, newActivity.Id);
                //-----Log----//
                await _activityLogsRepo.CreateActivityLog(authUserId,newActivity.Id,$"<div style='font-family: Arial, sans-serif;font-size: 14px;'>" +
                                                                                   $"  <div><span style='font-weight: 500;font-size: 16px;'>{WebUtility.HtmlEncode(user?.Name)} created new activity</span> </div>" +
                                                                                   $"  <div><span style='color: #666;'>Activity name</span> &nbsp;<span style='font-weight: 500;'>{WebUtility.HtmlEncode(newActivity.Name)}</span></div>" +
                                                                                   $"</div>");
                // newActivity.DealId was parsed from this same non-null value, so the cast to Guid
                // cannot meet null here.
                if (request.dealId!=null)
                    await _dealLogRepo.CreatDealLog(authUserId,(Guid)newActivity.DealId, $"<div style='font-family: Arial, sans-serif;font-size: 14px;'>" +
                                                                                   $"  <div><span style='font-weight: 500;font-size: 16px;'>{WebUtility.HtmlEncode(user?.Name)} created new activity</span></div>" +
                                                                                   $"  <div><span style='color: #666;'>Activity name</span> &nbsp;<span style='font-weight: 500;'>{WebUtility.HtmlEncode(newActivity.Name)}</span></div>" +
                                                                                   $"</div>");
                await transaction.CommitAsync();
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Activity Created Successfully"
                };
            }
            catch (Exception ex)
            {
                // Undoes every save made inside the transaction before the error is turned into a
                // response.
                await transaction.RollbackAsync();

                // Prefers the inner exception's message, which for database errors is usually the
                // more specific one.
                return new ResponseType { StatusCode = 500, Message = ex?.InnerException?.Message ?? ex?.Message };
            }
        }
        #endregion
        #region Helper--to create new activity
        /// <summary>
        /// Keeps only the date part of request.date and converts that local midnight to UTC; the
        /// time of day travels separately in DueTime. A dealId that is not a valid Guid throws a
        /// FormatException, which the caller turns into a 500 and a rollback.
        /// </summary>
        private async Task<Activity> CreateNewActivity(CreateActivityDto request, string userTimezone, Guid authUserId)
        {
            var newActivity = new Activity
            {
                Name = request.name,
                Date = _timezoneHelper.ConvertToUtc(request.date.Date, userTimezone),
                DealId = request.dealId != null ? Guid.Parse(request.dealId) : null,
                Description = request.description,
                CreatedById = authUserId,
                UserId = authUserId,
                DueTime=request.dueTime
            };
            // The initializer does not set ActivityStatusId, so this branch normally runs and
            // gives the activity the Active status from GetOrCreateDefaultActivityStatusesAsync.
            // The second value of that tuple is discarded.
            if (newActivity.ActivityStatusId == null)
            {
                var (active,_) = await GetOrCreateDefaultActivityStatusesAsync(authUserId);
                newActivity.ActivityStatusId = active.Id;
            }
            _databaseContext.Activities.Add(newActivity);
            // Saving here means the row exists before the assignments and log entries refer to
            // newActivity.Id.
            await _databaseContext.SaveChangesAsync();

            return newActivity;
        }
        #endregion

        #region==>Update Activity  (edit)===
        /// <summary>
        /// Loads the activity with its assigned users, overwrites its fields, replaces the
        /// assignments when a list is sent, writes logs, and commits. A missing activity returns
        /// 404.
        /// </summary>
        public async Task<ResponseType> UpdateActivity(ActivityUpdateDto activityUpdate, Guid Id)
        {
            var response = new ResponseType();
            using var transaction = await _databaseContext.Database.BeginTransactionAsync();
            try
            {
                var userTimezone = _jwtToken.ExtractTimezone();
                var authUserId = _jwtToken.ExtractUserId();
                var extractParentId= new ExtractParentId(_databaseContext);
                Guid parentId = await extractParentId.GetParentIdAsync(authUserId);
                Guid companyId = parentId;
                var authUser = await _databaseContext.Users.FindAsync(authUserId);
                Activity? activity = await _databaseContext.Activities.Include(e => e.ActivityUsers).ThenInclude(e=>e.User)
                                                                      .Where(o => o.Id == Id).FirstOrDefaultAsync();

                // Returning here leaves the transaction uncommitted. Disposing it at the end of
                // the using scope rolls it back, although nothing has been written yet.
                if (activity == null)
                {
                response.StatusCode = 404;
                response.Message = "Activity not found";
                return response;
                }
                var updateActivity = await UpdateActivityFields(activityUpdate, activity, userTimezone);
                // Unlike create, a non-null but empty list still runs, and it clears every
                // assignment. Null leaves the assignments as they are.
                if (activityUpdate.userIds != null) await AssignActivityToUsers(activityUpdate.userIds, activity.Id);
                await _activityLogsRepo.CreateActivityLog(authUserId,activity.Id, $"<div style='font-family: Arial, sans-serif;font-size: 14px;'><span style='font-weight: 500;font-size: 16px;'> " +
                                                                                $"<div>{WebUtility.HtmlEncode(authUser?.Name)} updated the activity</div></span>&nbsp;<div><span style='color: #666;'>Activity name</span> &nbsp;<span style='font-weight: 500;'>{WebUtility.HtmlEncode(activity.Name)}</span></div>" +
                                                                                $" </div>");
                // Checks the DealId after the update, so the log goes to the newly linked deal.
                // Unlinking a deal writes no deal log.
                if (updateActivity.DealId != null)
                    await _dealLogRepo.CreatDealLog(authUserId,(Guid)updateActivity.DealId,$"<div style='font-family: Arial, sans-serif;font-size: 14px;'><span style='font-weight: 500;font-size: 16px;'> " +
                                                                                $"<div>{WebUtility.HtmlEncode(authUser?.Name)} updated the activity</div></span>&nbsp;<div><span style='color: #666;'>Activity name</span> &nbsp;<span style='font-weight: 500;'>{WebUtility.HtmlEncode(activity.Name)}</span></div>" +
                                                                                $" </div>");
            await transaction.CommitAsync();
            response.StatusCode = 200;
            response.Message = "Activity updated successfully.";
            return response;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
            }
        }
        #endregion

        #region update activity helper
        /// <summary>
        /// Overwrites every editable field with the DTO's values, including nulls, so a null DealId
        /// unlinks the deal. The date gets the same local-midnight-to-UTC conversion as on create.
        /// </summary>
        private async Task<Activity> UpdateActivityFields(ActivityUpdateDto activityUpdate, Activity activity, string userTimezone)
        {
            activity.Name = activityUpdate.name;
            activity.UpdatedAt = DateTime.UtcNow;
            activity.Description = activityUpdate.description;
            activity.DealId = activityUpdate.DealId != null ? Guid.Parse(activityUpdate.DealId) : null;
            activity.Date = _timezoneHelper.ConvertToUtc(activityUpdate.date.Date, userTimezone);
            activity.DueTime = activityUpdate.dueTime;
            _databaseContext.Activities.Update(activity);
            await _databaseContext.SaveChangesAsync();
            return activity;
        }
        #endregion

        #region newly added methods multi select
        /// <summary>
        /// Replaces all assignments of one activity: it deletes and saves the old rows, then
        /// inserts one row per id. A malformed id throws only after the delete has been saved, so
        /// the caller's rollback is what restores the old rows.
        /// </summary>
        private async Task AssignActivityToUsers(List<string> userIds, Guid activityId)
        {
            var existingEntries = await _databaseContext.ActivityUsers.Where(x => x.ActivityId == activityId).ToListAsync();
            _databaseContext.ActivityUsers.RemoveRange(existingEntries);
            await _databaseContext.SaveChangesAsync();
            var activityUserEntries = userIds.Select(userId => new ActivityUser
            {
                ActivityId = activityId,
                UserId = Guid.Parse(userId)
            }).ToList();
            _databaseContext.ActivityUsers.AddRange(activityUserEntries);
            await _databaseContext.SaveChangesAsync();
        }

        /// <summary>
        /// Works only on the ActivityUsers already loaded on the entity, so the caller must have
        /// included them. A null collection makes this a no-op.
        /// </summary>
        private async Task RemoveAssignedActivityUsers(Activity activity, Guid activityId)
        {
            if (activity.ActivityUsers != null)
            {
                var activityUsersToRemove = activity.ActivityUsers.Where(x => x.ActivityId == activityId).ToList();
                _databaseContext.ActivityUsers.RemoveRange(activityUsersToRemove);
                await _databaseContext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Gives every listed user to every activity in the list, so 3 activities and 2 users
        /// produce 6 rows. All old rows for those activities are removed first.
        /// </summary>
        private async Task AssignRepeatActivitiesToUsers(List<string> userIds, List<Activity> repeatActivities)
        {
            var activityIds = repeatActivities.Select(a => a.Id).ToList();
            var existingEntries = await _databaseContext.ActivityUsers
                .Where(x => activityIds.Contains(x.ActivityId)).ToListAsync();
            _databaseContext.ActivityUsers.RemoveRange(existingEntries);
            await _databaseContext.SaveChangesAsync();
            var newActivityUsers = repeatActivities.SelectMany(repeatActivity =>
                userIds.Select(userId => new ActivityUser
                {
                    ActivityId = repeatActivity.Id,
                    UserId = Guid.Parse(userId)
                })).ToList();
            _databaseContext.ActivityUsers.AddRange(newActivityUsers);
            await _databaseContext.SaveChangesAsync();
        }


        /// <summary>
        /// An empty list matches no rows, and the save then has nothing to write.
        /// </summary>
        private async Task RemoveRepeatActivitiesUsers(List<Activity> repeatActivities)
        {
            // Extract IDs from the repeat activities for easier matching
            var repeatActivityIds = repeatActivities.Select(a => a.Id).ToList();

            // Fetch ActivityUser records associated with these repeat activities
            var activityUsersToRemove = await _databaseContext.ActivityUsers
                .Where(au => repeatActivityIds.Contains(au.ActivityId))
                .ToListAsync();

            // Remove ActivityUser records
            _databaseContext.ActivityUsers.RemoveRange(activityUsersToRemove);
            await _databaseContext.SaveChangesAsync();
        }
        #endregion

        #region GetPiplineTickets
        /// <summary>
        /// Returns each pipeline that has at least one deal, with that pipeline's deals from all
        /// its boards flattened into a list of id and name. The query is read-only and untracked.
        /// </summary>
        public async Task<ResponseType> GetPiplineTickets()
        {
            var response = new ResponseType();
            try
            {
                var piplines = await _databaseContext.Pipelines.Include(p => p.Boards).ThenInclude(b=>b.Deals)
                    .AsNoTracking()
                    .Select(p => new PiplineDdlResponse
                    {
                        Id=p.Id,
                        Pipeline=p.Name,
                        Tickets = p.Boards
                            .Where(b => b.Deals.Any()) // Ensure there are relevant deals
                            .SelectMany(b => b.Deals)
                            .Select(d => new GenericResponse
                            {
                                Id=d.Id,
                                Name=d.Name,
                            })
                            .ToList()
                    }).Where(p=>p.Tickets.Any()).ToListAsync();
                response.Data = piplines;
                response.StatusCode = 200;
                return response;
            }
            catch (Exception ex)
            {
                // StatusCode is not set on failure, so the caller gets whatever default
                // ResponseType carries, along with the exception message.
                response.Message = ex.Message;
                return response;
            }
          
        }
        #endregion
    }
}
