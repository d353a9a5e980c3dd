/*
 * Returns the id and name of deals owned by the caller's parent account that are tied to a given
 * user or team within a date window. The caller's time zone and id come from the JWT. The date
 * window is built from a preset period or an explicit range, each converted to UTC. A single id
 * from the request is tested against both deal users and deal teams, so either kind of id matches.
 * The result is wrapped in a ResponseType with 400, 404, 200 or 500.
 */
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Models;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Enums.RoleEnums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics.UserAnalytics;

public partial class UserAnalyticsRepo : IUserAnalyticsRepo
{
    public async Task<ResponseType> GetDealsForUserAnalyticsAsync(
    UserAnalyticsFilter dto)
    {
        try
        {
            var timeZone = _jwtToken.ExtractTimezone();
            var requestedUserId = _jwtToken.ExtractUserId();
            var helper = new ExtractParentId(_context);
            // The parent id resolved here becomes the required deal owner in the query below.
            var admin = await helper.GetParentIdAsync(requestedUserId);

            var visibilityHelper = new GetVisibilityLevel(_context);
            var visibility = await visibilityHelper
                .GetVisibilityAsync(requestedUserId, "User Based Analytics");

            // If no filter is given, both bounds remain DateTime.MinValue, and the date condition
            // then matches only rows with that exact timestamp.
            DateTime startDate = DateTime.MinValue;
            DateTime endDate = DateTime.MinValue;
            //from date filter section
            if (dto.FilterBy != null)
            {
                (startDate, endDate, _, _) = _analyticsSharedService.GetFilteredDates(dto.FilterBy);

                // A preset period covers full local days, from midnight of the first day to the
                // last tick of the final day, before UTC conversion.
                startDate = _timeZoneConverter.ConvertToUtc(startDate.Date, timeZone);
                endDate = _timeZoneConverter.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), timeZone);
            }
            // from start date to end date section
            if (dto.StartDate != null && dto.EndDate != null)
            {
                // The explicit range is applied second, so it replaces any preset dates. Only the
                // date part of StartDate is kept.
                startDate = new DateTime(
                    dto.StartDate.Value.Year,
                    dto.StartDate.Value.Month,
                    dto.StartDate.Value.Day,
                    0,
                    0,
                    0
                );

                // Example: an end date of day D becomes D 23:59:59.9999999, making the whole end
                // day inclusive.
                endDate = dto.EndDate.Value.Date
                    .AddDays(1)
                    .AddTicks(-1);

                // Convert user's local dates to UTC for DB query
                startDate = _timeZoneConverter.ConvertToUtc(startDate, timeZone);
                endDate = _timeZoneConverter.ConvertToUtc(endDate, timeZone);
            }

            // Only userTeamId is checked here, and it is checked after the dates have been built.
            // dto.userId is not read by this method.
            if (string.IsNullOrEmpty(dto.userTeamId))
            {
                return new ResponseType
                {
                    StatusCode = 400,
                    Message = "Either user or team must be selected."
                };
            }

            // The same id is compared with DealUsers.UserId and DealTeams.TeamId, so passing
            // either a user id or a team id works. Deals must also be owned by the parent account
            // and be created or updated inside the window. An id that is not a GUID throws inside
            // Guid.Parse and ends in the 500 path.
            var query = _context.Deals
                .AsNoTracking()
                .Include(p => p.DealUsers)
                .Include(p => p.DealTeams)
                .Where(p =>
                    p.UserId == admin &&
                    // date filter
                    ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) ||
                    (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate))

                    // user filter
                    &&
                    (
                        // explicit user filter from request
                        p.DealUsers.Any(pu => pu.UserId == Guid.Parse(dto.userTeamId)) ||

                        // explicit team filter from request
                        p.DealTeams.Any(dt => dt.TeamId == Guid.Parse(dto.userTeamId))
                    )
                )
                .Select(p => new
                {
                    Id = p.Id,
                    Name = p.Name
                });

            var deals = await query.ToListAsync();

            // No matching deal gives 404 instead of an empty 200 list.
            if(!deals.Any())
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No deals found"
                };
            }
            return new ResponseType
            {
                StatusCode = 200,
                Message = "Deals fetched successfully.",
                Data = deals
            };
        }
        catch(Exception ex)
        {
            // The inner exception message is reported when one exists, otherwise the outer one.
            return new ResponseType
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
        }
    }
}
