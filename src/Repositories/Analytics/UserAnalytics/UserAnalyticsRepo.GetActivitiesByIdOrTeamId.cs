/*
 * Returns the id and name of activities linked to either a team or a single user, limited to a
 * date window. The caller's time zone and id come from the JWT, and the caller's parent id is the
 * owner every returned activity must have. The window comes from a preset period or an explicit
 * start and end date, and both are turned into UTC bounds through the time zone converter. The
 * team id is checked first and then the user id, and each runs its own EF query. Every outcome,
 * including an exception, is returned as a ResponseType with a status code instead of being
 * thrown.
 */
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Enums.RoleEnums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Analytics.UserAnalytics
{
    public partial class UserAnalyticsRepo:IUserAnalyticsRepo
    {
        public async Task<ResponseType> GetActivitiesByIdOrTeamId(UserAnalyticsFilter dto)
        {
            try
            {
                string timeZone = _jwtToken.ExtractTimezone();
                Guid userId = _jwtToken.ExtractUserId();
                // The id resolved here is matched against a.UserId in both queries, so only
                // activities owned by this parent account are returned.
                Guid parentId = await new ExtractParentId(_context).GetParentIdAsync(userId);


                // Extract userId from httpContext and check its visibility level
                VisibilityLevel visibilityLevel =
                    await new GetVisibilityLevel(_context).GetVisibilityAsync(userId, "User Based Analytics");

                /* -------------------------------------------------------------
                       Extract filters if they exist
                   ------------------------------------------------------------- */

                DateTime startDate = DateTime.MinValue;
                // Both bounds start at DateTime.MinValue. If neither filter is supplied they stay
                // equal, so the date condition matches only rows stamped exactly at that value.
                DateTime endDate = DateTime.MinValue;


                // A preset period is widened to whole local days: the start is cut to midnight and
                // the end is pushed to the last tick of its day before conversion.
                if (dto.FilterBy != null)
                {
                    (startDate, endDate, _, _) = _sharedRepo.GetFilteredDates(dto.FilterBy.Value);

                    startDate = _converTimeZone.ConvertToUtc(startDate.Date, timeZone);
                    // Example: an end day D becomes D 23:59:59.9999999 local, so anything recorded
                    // during that day still passes the <= comparison.
                    endDate = _converTimeZone.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), timeZone);
                }

                // This runs after the preset block, so an explicit range overrides FilterBy when
                // both are sent. Both dates must be present, or this block is skipped.
                if (dto.StartDate != null && dto.EndDate != null)
                {
                    // Only the year, month and day are kept, so any time of day sent by the client
                    // is dropped.
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month,
                        dto.StartDate.Value.Day, 0, 0, 0);


                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    startDate = _converTimeZone.ConvertToUtc(startDate, timeZone);
                    endDate = _converTimeZone.ConvertToUtc(endDate, timeZone);
                }


                // The team id wins over the user id: if both are set, only the team branch runs.
                if (!string.IsNullOrEmpty(dto.userTeamId))
                {
                    // An activity qualifies if it is owned by parentId, has a status, was created
                    // or updated inside the window, and has at least one assigned user who belongs
                    // to the team through UserTeams. A userTeamId that is not a GUID makes
                    // Guid.Parse throw, and the catch turns that into a 500.
                    var activities = await _context.Activities.Include(a => a.ActivityStatus)
                        .Include(a => a.ActivityUsers).Where(a =>
                            a.UserId == parentId && a.ActivityStatus != null &&
                            (a.CreatedAt >= startDate && a.CreatedAt <= endDate ||
                             a.UpdatedAt >= startDate && a.UpdatedAt <= endDate) &&
                            a.ActivityUsers.Any(au => _context.UserTeams.Any(ut => ut.UserId == au.UserId && ut.TeamId == Guid.Parse(dto.userTeamId))))
                        .Select(a => new { Id = a.Id, Name = a.Name })
                        .ToListAsync();


                    // An empty result gives 404 rather than 200 with an empty list.
                    if (activities.Count > 0)
                    {
                        return new ResponseType()
                            { StatusCode = 200, Message = "Activities fetched successfully.", Data = activities };
                    }
                    else
                    {
                        return new ResponseType()
                        {
                            StatusCode = 404,
                            Message = "No activities found",
                        };
                    }
                }
                else if (!string.IsNullOrEmpty(dto.userId))
                {
                    // Same conditions as the team branch, except that one assigned user must be
                    // exactly the requested user.
                    var activities = await _context.Activities.Include(a => a.ActivityStatus)
                        .Include(a => a.ActivityUsers).Where(a =>
                            a.UserId == parentId && a.ActivityStatus != null &&
                            (a.CreatedAt >= startDate && a.CreatedAt <= endDate ||
                             a.UpdatedAt >= startDate && a.UpdatedAt <= endDate) &&
                            a.ActivityUsers.Any(au => au.UserId == Guid.Parse(dto.userId)))
                        .Select(a => new { Id = a.Id, Name = a.Name })
                        .ToListAsync();

                    if (activities.Count > 0)
                    {
                        return new ResponseType()
                            { StatusCode = 200, Message = "Activities fetched successfully.", Data = activities };
                    }
                    else
                    {
                        return new ResponseType()
                        {
                            StatusCode = 404,
                            Message = "No activities found"
                        };
                    }
                }
                else
                {
                    // Neither id given: the request is rejected before any activity query runs.
                    return new ResponseType()
                    {
                        StatusCode = 400,
                        Message = "Either user or team must be selected."
                    };
                }
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when there is one, so a wrapped
                // database error is reported instead of the outer wrapper's text.
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
    }
}
