/*
 * Returns the open deals linked to a selected user or team within a date window. The window comes
 * either from a preset filter or from custom start and end dates, each turned into a UTC range
 * that covers whole days in the caller's timezone. The rows hold id, name and amount, wrapped in a
 * ResponseType whose status code carries the outcome: 200 with rows, 404 with none, 400 when no
 * user or team id is given, and 500 when any exception is thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Models;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Enums.RoleEnums;
using obnora.Utils.Extensions;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Analytics.UserAnalytics;

public partial class UserAnalyticsRepo : IUserAnalyticsRepo
{

    public async Task<ResponseType> GetOpenDeals(UserAnalyticsFilter dto)
    {
        try
        {
             // Fetch the timezone, user ID and parent ID
            var timeZone = _jwtToken.ExtractTimezone();
            var userId = _jwtToken.ExtractUserId();
            var parentIdHelper = new ExtractParentId(_context);
            // The deal query matches rows whose UserId equals this parent id, not the caller's own
            // id.
            var parentId = await parentIdHelper.GetParentIdAsync(userId);

            VisibilityLevel visibilityLevel = await new GetVisibilityLevel(_context).GetVisibilityAsync(userId, "User Based Analytics");

            // If neither filter is supplied, both bounds stay at DateTime.MinValue and the query's
            // date test runs against that pair.
            DateTime startDate = DateTime.MinValue;
            DateTime endDate = DateTime.MinValue;

            // Handle Optional Filter by Constant Value
            if (dto.FilterBy != null)
            {
                (startDate, endDate, _, _) = _analyticsShared.GetFilteredDates(dto.FilterBy!.Value);
                // Convert dates to utc
                startDate = _timezoneHelper.ConvertToUtc(startDate.Date, timeZone);
                // Adding one day and removing one tick moves the bound to the last instant of the
                // end day (23:59:59.9999999 local) before conversion, so the inclusive <=
                // comparison covers that whole day.
                endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), timeZone);
            }

            // Handle Optional Custom Dates filter
            if (dto.StartDate != null && dto.EndDate != null)
            {
                // This block runs after the preset block, so when both are sent the custom dates
                // win; only the calendar day of the start is kept, as local midnight.
                startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day, 0, 0, 0);
                endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1); // end of day

                // convert to utc
                startDate = _timezoneHelper.ConvertToUtc(startDate, timeZone);
                endDate = _timezoneHelper.ConvertToUtc(endDate, timeZone);
            }

            // The same id string is compared against deal user ids and against deal team ids, so
            // one parameter selects either a user or a team.
            if (!string.IsNullOrEmpty(dto!.userTeamId))
            {
                // A deal counts as open when its board is named neither Won nor Loss, and it falls
                // in the window when either its creation time or its last update time does.
                var userWonDeals = await _context.Deals
                    .AsNoTracking()
                    .Include(d => d.Board)
                    .Include(d => d.DealUsers)
                    .Include(d => d.DealTeams)
                    .Where(d =>
                        d.UserId == parentId &&
                        (
                            (
                                (
                                    d.CreatedAt >= startDate &&
                                    d.CreatedAt <= endDate
                                )
                                ||
                                (
                                    d.UpdatedAt >= startDate &&
                                    d.UpdatedAt <= endDate
                                )
                            )
                        )
                        &&
                        !d.Board.Name.Equals("Won")
                        &&
                        !d.Board.Name.Equals("Loss")
                        &&
                        (
                            d.DealUsers.Any(pu => pu.UserId == Guid.Parse(dto.userTeamId!))
                            ||
                            d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(dto.userTeamId!))
                        )
                    )
                    .Select(d => new
                    {
                        d.Id,
                        d.Name,
                        d.Amount
                    })
                    .ToListAsync();

                // The list is nested under another Data property, so callers read the rows from
                // Data.Data.
                if (userWonDeals.Count > 0) return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Deals fetched successfully.",
                    Data = new
                    {
                        Data = userWonDeals
                    }
                };

                return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No deals found"
                };
            }


            return new ResponseType
            {
                StatusCode = 400,
                Message = "Either user or team must be selected."
            };
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one; a userTeamId that does
            // not parse as a Guid also ends up here.
            return new ResponseType
            {
                StatusCode = 500,
                Message = ex?.InnerException?.Message ?? ex?.Message
            };
        }

    }


}
