/*
 * Answers two user- or team-scoped analytics requests: the deals lost in a date window, and
 * pipeline revenue for a window compared with an earlier one. Both read the caller's id and
 * timezone from the JWT and build a UTC window from either a preset filter or an explicit start
 * and end date. They then require a user or team id before querying. Lost deals are queried here
 * against the deals owned by the caller's parent id, while revenue is fetched once for each window
 * and the two totals are compared. Any exception becomes a 500 carrying the inner exception's
 * message when there is one.
 */
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics.Deal;
using obnora.DTO.Analytics.ModuleAnalytics.Pipeline;
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.RoleEnums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using HtmlAgilityPack;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Analytics.UserAnalytics
{
    public partial class UserAnalyticsRepo : IUserAnalyticsRepo
    {
        /// <summary>
        /// Returns 200 with the list, 404 when the list is empty, 400 when no user or team id is
        /// given, and 500 on any exception.
        /// </summary>
        public async Task<ResponseType> GetLossDeals(UserAnalyticsFilter dto)
        {
            try
            {
                string userTimezone = _jwtToken.ExtractTimezone();
                Guid AuthuserId = _jwtToken.ExtractUserId();

                // Only deals whose UserId equals this parent id are considered, not deals owned by
                // the caller directly.
                Guid parentId = await new ExtractParentId(_context).GetParentIdAsync(AuthuserId);
                VisibilityLevel visibilityLevel = await new GetVisibilityLevel(_context).GetVisibilityAsync(AuthuserId, "User Based Analytics");

                // If no preset and no complete explicit range are supplied, both bounds stay at
                // DateTime.MinValue, so the window is that single instant.
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;

                if (dto.FilterBy.HasValue)
                {
                    (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);

                    // Preset dates are read as calendar days in the user's timezone, from midnight
                    // to the last tick of the end day (for example, 31 Mar becomes
                    // 23:59:59.9999999), then converted to UTC to match stored timestamps.
                    startDate = _timeZoneHelper.ConvertToUtc(startDate.Date, userTimezone);
                    endDate = _timeZoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);
                }

                // An explicit range applies only when both dates are present, and because it runs
                // after the preset block, it replaces any preset window.
                if (dto.StartDate.HasValue)
                {
                    if (dto.EndDate.HasValue)
                    {
                        DateTime currentTime = DateTime.Now;

                        startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                        endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                        startDate = _timeZoneHelper.ConvertToUtc(startDate, userTimezone);
                        endDate = _timeZoneHelper.ConvertToUtc(endDate, userTimezone);
                    }
                }

                // This one id is matched against both deal users and deal teams, so a user id or a
                // team id is accepted.
                if (!String.IsNullOrEmpty(dto.userTeamId))
                {
                    List<Top5PipelinesByUserLostDeals> deals = await LostDeals(startDate, endDate, dto.userTeamId, parentId);

                    if (deals.Count > 0)
                    {
                        return new ResponseType { StatusCode = 200, Message = "Deals fetched successfully.", Data = deals };
                    }

                    return new ResponseType { StatusCode = 404, Message = "No deals found" };
                }
                return new ResponseType { StatusCode = 400, Message = "Either user or team must be selected." };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        /// <summary>
        /// A deal qualifies if either its creation or its last update falls in the window, it sits
        /// on a board named "Loss", and the id matches one of its users or teams. The query
        /// projects only the id, the name and the amount. An id that is not a GUID makes Guid.Parse
        /// throw, which the caller's catch turns into a 500.
        /// </summary>
        private async Task<List<Top5PipelinesByUserLostDeals>> LostDeals(DateTime startDate, DateTime endDate, string userTeamId, Guid parentId)
        {
            return await _context.Deals
                .AsNoTracking()
                .Include(d => d.Board)
                .Include(d => d.DealUsers)
                .Include(d => d.DealTeams)
                .Where(d => d.UserId == parentId &&
                ((d.CreatedAt >= startDate && d.CreatedAt <= endDate) ||
                (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate)) && d.Board.Name.Equals("Loss") &&
                (d.DealUsers.Any(pu => pu.UserId == Guid.Parse(userTeamId)) ||
                d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(userTeamId))))
                .Select(d => new Top5PipelinesByUserLostDeals
                {
                    Id = d.Id,
                    Name = d.Name,
                    LostAmount = d.Amount,
                })
                .ToListAsync();
        }

        /// <summary>
        /// Returns pipeline names, revenue values, a formatted total and the percentage change
        /// against the previous window.
        /// </summary>
        public async Task<ResponseType> GetPipelinesRevenue(UserAnalyticsFilter dto)
        {
            try
            {
                string userCurrency = _jwtToken.ExtractCurrency();
                string userTimezone = _jwtToken.ExtractTimezone();
                Guid AuthuserId = _jwtToken.ExtractUserId();

                Guid parentId = await new ExtractParentId(_context).GetParentIdAsync(AuthuserId);

                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;
                DateTime previousStartDate = DateTime.MinValue;
                DateTime previousEndDate = DateTime.MinValue;

                // The preset supplies both the current and the previous ranges, and all four
                // bounds are widened to whole local days before UTC conversion.
                if (dto.FilterBy.HasValue)
                {
                    (startDate, endDate, previousStartDate, previousEndDate) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);

                    startDate = _timeZoneHelper.ConvertToUtc(startDate.Date, userTimezone);
                    endDate = _timeZoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);
                    previousStartDate = _timeZoneHelper.ConvertToUtc(previousStartDate.Date, userTimezone);
                    previousEndDate = _timeZoneHelper.ConvertToUtc(previousEndDate.Date.AddDays(1).AddTicks(-1), userTimezone);
                }

                if (dto.StartDate.HasValue)
                {
                    if (dto.EndDate.HasValue)
                    {
                        DateTime currentTime = DateTime.Now;

                        // The previous period is derived from the local range before either range
                        // is converted, so both windows share the same day boundaries.
                        startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                        endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                        (previousStartDate, previousEndDate) = _analyticsSharedRepo.GetPreviousPeriod(startDate, endDate);

                        startDate = _timeZoneHelper.ConvertToUtc(startDate, userTimezone);
                        endDate = _timeZoneHelper.ConvertToUtc(endDate, userTimezone);
                        previousStartDate = _timeZoneHelper.ConvertToUtc(previousStartDate, userTimezone);
                        previousEndDate = _timeZoneHelper.ConvertToUtc(previousEndDate, userTimezone);
                    }
                }

                if (!String.IsNullOrEmpty(dto.userTeamId))
                {
                    // Both windows use the same user or team id, so only the dates differ between
                    // the two results.
                    var (pipelineNames, revenue, totalAmount) = await PipelinesRevenue(startDate, endDate, dto.userTeamId);
                    var (pipelineNames2, revenue2, totalAmount2) = await PipelinesRevenue(previousStartDate, previousEndDate, dto.userTeamId);

                    // Both totals are truncated to int before the comparison, so 1500.75 against
                    // 1200.40 is compared as 1500 against 1200.
                    double progressPercentage = _analyticsSharedRepo.CalculateProgressPercentage((int)totalAmount, (int)totalAmount2);

                    // The total is prefixed with the first character of the currency string and
                    // formatted by N2, so 1234.5 becomes "1,234.50" under an en-US culture.
                    return new ResponseType { StatusCode = 200, Message = "Pipelines revenue fetched successfully", Data = new { PipelineNames = pipelineNames, Revenue = revenue, TotalAmount = $"{userCurrency[0]} {totalAmount:N2}", ProgressPercentage = progressPercentage } };
                }
                return new ResponseType { StatusCode = 400, Message = "Either user or team must be selected." };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }
    }
}
