/*
 * Returns up to five won deals for a selected user or team within a date window, largest amount
 * first. The window comes from a preset filter or custom dates and is built the same way as for
 * open deals: whole local days converted to UTC, with custom dates applied last so they override
 * the preset. The rows are split into two parallel lists, names and amounts, where position i in
 * one list matches position i in the other.
 */
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Models;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Enums.RoleEnums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace obnora.Repositories.Analytics.UserAnalytics
{
    public partial class UserAnalyticsRepo : IUserAnalyticsRepo
    {
        public async Task<ResponseType> GetWonDeals(UserAnalyticsFilter dto)
        {
            try
            {
                string timeZone = _token.ExtractTimezone();

                // Deals are matched against this parent id rather than against the caller's own
                // id.
                var partnerId = await new ExtractParentId(_context).GetParentIdAsync(_token.ExtractUserId());
                var visibility = await new GetVisibilityLevel(_context).GetVisibilityAsync(_token.ExtractUserId(), "User Based Analytics");

                DateTime startDate = DateTime.MinValue,
                    endDate = DateTime.MinValue;

                if (dto.FilterBy is not null)
                {
                    (startDate, endDate, var previousRangeStartDate, var previousRangeEndDate) = _sharedRepo.GetFilteredDates((AnalyticsFilterBy)dto.FilterBy);

                    startDate = _converter.ConvertToUtc(startDate.Date, timeZone);
                    // One day minus one tick gives the last instant of the end day, so the
                    // inclusive upper bound covers all of it after conversion to UTC.
                    endDate = _converter.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), timeZone);
                }

                // Runs after the preset block, so custom dates replace any preset range when both
                // are given; both must be present for this to apply.
                if (dto.StartDate is not null && dto.EndDate is not null)
                {

                    startDate = new DateTime(dto.StartDate.Value.Year,
                        dto.StartDate.Value.Month,
                        dto.StartDate.Value.Day,
                        0,
                        0,
                        0);

                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    startDate = _converter.ConvertToUtc(startDate, timeZone);
                    endDate = _converter.ConvertToUtc(endDate, timeZone);
                }

                if (!string.IsNullOrEmpty(dto.userTeamId))
                {
                    // Only deals on a board named Won qualify, and either the creation time or the
                    // update time must fall in the window. Ordering and Take(5) are part of the
                    // query, so at most five rows come back; for amounts 700, 400, 400, 250, 100
                    // and 50, the 50 is dropped.
                    var wonDealsQuery = _context.Deals
                        .AsNoTracking()
                        .Include(d => d.Board)
                        .Include(d => d.DealUsers)
                        .Include(d => d.DealTeams)
                        .Where(d => d.UserId == partnerId && (d.CreatedAt >= startDate && d.CreatedAt <= endDate ||
                                    d.UpdatedAt >= startDate && d.UpdatedAt <= endDate) && d.Board.Name.Equals("Won") &&
                                    (d.DealUsers.Any(pu => pu.UserId == Guid.Parse(dto.userTeamId))
                                    || d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(dto.userTeamId))))
                        .Select(d => new
                        {
                            d.Id,
                            d.Name,
                            Revenue = d.Amount
                        })
                        .OrderByDescending(d => d.Revenue)
                        .Take(5);

                    var wonDealsData = await wonDealsQuery.ToListAsync();

                    // An empty result is reported as 404 rather than as a 200 with empty lists.
                    if (wonDealsData.Count <= 0)
                    {
                        return new ResponseType
                        {
                            StatusCode = 404,
                            Message = "No deals found"
                        };
                    }

                    // Both lists come from the same ordered result, so DealNames[0] and
                    // DealAmounts[0] describe the highest-revenue deal.
                    var dealNames = wonDealsData.Select(x => x.Name).ToList();
                    var dealAmounts = wonDealsData.Select(x => x.Revenue).ToList();

                    return new ResponseType
                    {
                        StatusCode = 200,
                        Message = "Deals fetched successfully.",
                        Data = new
                        {
                            DealNames = dealNames,
                            DealAmounts = dealAmounts
                        }
                    };
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = 400,
                        Message = "Either user or team must be selected."
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a userTeamId that is not a valid Guid, becomes a 500
                // carrying the inner message when one exists.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
    }
}
