/*
 * Builds two dashboard charts from won deals: revenue per day for a period, and deal counts per
 * user. GetUsersRevenue resolves a local date range from either a preset filter or a custom
 * start/end pair, converts it to UTC, and fetches per-day revenue for that range and for a
 * comparison range through GetRevenueByUsers. It then converts the range back to local time to
 * build x-axis categories and sums each day's revenue into the matching category.
 * GetRevenueByUsers scopes won deals by the caller's visibility level and groups their amounts by
 * local calendar day. GetUsersDeals follows the same date flow but delegates counting to
 * GetDealsByUser.
 */
using obnora.Configurations;
using obnora.DTO.Dashboard;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Dashboard;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// When isExportingReportData is true, no token claims are read; userId and fixed defaults
        /// drive the query. The response pairs Xaxis categories with Data values at the same index;
        /// any exception is returned as a 500 response rather than thrown.
        /// </summary>
        public async Task<ResponseType> GetUsersRevenue(DashboardFilteringDto dto, Guid userId, bool isExportingReportData = false)
        {
            try
            {
                // === 1. Determine user context ===
                var userCurrency = "USD";
                // These defaults apply only on the export path; otherwise the token's timezone
                // replaces this value before any conversion.
                var userTimezone = "America/Los_Angeles";

                if (!isExportingReportData)
                {
                    // Every ConvertToUtc and ConvertToLocalTime call below uses this zone, so
                    // query bounds and category labels share one local calendar.
                    userTimezone = _jwtToken.ExtractTimezone();
                    userCurrency = "USD";
                    _jwtToken.ExtractCurrency();
                }

                // === 2. Initialize defaults ===
                List<string>? categories = null;
                double? duration = 0;
                var revenues = new List<double>();
                // All four bounds stay DateTime.MinValue when neither FilterBy nor both StartDate
                // and EndDate are supplied.
                var currentStartDate = DateTime.MinValue;
                var currentEndDate = DateTime.MinValue;
                var previousStartDate = DateTime.MinValue;
                var previousEndDate = DateTime.MinValue;
                var previousRevenue = new List<RevenueResponseDto>();

                // === 3. Apply filter logic ===
                if (dto.FilterBy.HasValue)
                {
                    (currentStartDate, currentEndDate, previousStartDate, previousEndDate) = GetFilteredDates(dto.FilterBy.Value, isExportingReportData);
                    // GetFilteredDates yields local-time bounds, which are converted to UTC for
                    // querying. The previous end is first pushed to the last tick of its calendar
                    // day, so any time on that day becomes 23:59:59.9999999 before conversion.
                    previousStartDate = _timezoneHelper.ConvertToUtc(previousStartDate, userTimezone);
                    previousEndDate = _timezoneHelper.ConvertToUtc(previousEndDate.Date.AddDays(1).AddTicks(-1), userTimezone);
                    currentStartDate = _timezoneHelper.ConvertToUtc(currentStartDate, userTimezone);
                    currentEndDate = _timezoneHelper.ConvertToUtc(currentEndDate, userTimezone);
                }

                // === 4. Handle custom date range ===
                if (dto.StartDate.HasValue)
                {
                    // A custom range is applied only when both dates are present, and because it
                    // runs after the FilterBy block, it overrides that block's current and
                    // previous bounds when both are supplied.
                    if (dto.EndDate.HasValue)
                    {
                        // Rebuilding the start from its year, month and day drops any time part,
                        // so the range starts at local midnight.
                        var parsedStart = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day, 0, 0, 0);
                        // The end moves to the last tick of its day, making the end date
                        // inclusive: an end on the 10th covers up to 23:59:59.9999999 on the 10th.
                        var parsedEnd = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                        currentStartDate = _timezoneHelper.ConvertToUtc(parsedStart, userTimezone);
                        currentEndDate = _timezoneHelper.ConvertToUtc(parsedEnd, userTimezone);

                        // Compute previous period for comparison
                        (previousStartDate, previousEndDate) = GetPreviousPeriod(parsedStart, parsedEnd);
                        // The previous period is derived from the local dates before conversion,
                        // so it lines up with local day boundaries and is converted separately.
                        previousStartDate = _timezoneHelper.ConvertToUtc(previousStartDate, userTimezone);
                        previousEndDate = _timezoneHelper.ConvertToUtc(previousEndDate, userTimezone);
                    }
                }

                // === 5. Fetch revenue data ===
                var currentRevenue = await GetRevenueByUsers(currentStartDate, currentEndDate, dto.RevenueUserTeamId, userId, isExportingReportData);
                // The comparison range is fetched with the same team filter and user scope, so
                // both totals cover the same set of deals.
                previousRevenue = await GetRevenueByUsers(previousStartDate, previousEndDate, dto.RevenueUserTeamId, userId, isExportingReportData);

                // === 6. Compute progress percentage ===
                var percentChange = CalculatePercentageChange(
                    currentRevenue.Sum(r => (double)r.TotalAmount),
                    previousRevenue.Sum(r => (double)r.TotalAmount)
                );
                // Convert from UTC to User timezone
                if (dto.FilterBy.HasValue)
                {
                    // The UTC bounds are converted back to local time so the generated categories
                    // use the user's calendar days, which are the same keys GetRevenueByUsers
                    // groups on.
                    currentStartDate = _timezoneHelper.ConvertToLocalTime(currentStartDate, userTimezone);
                    currentEndDate = _timezoneHelper.ConvertToLocalTime(currentEndDate, userTimezone);
                    categories = GenerateCategoriesByFilter(dto.FilterBy.Value, currentStartDate, currentEndDate);
                }

                if (dto.StartDate.HasValue)
                {
                    if (dto.EndDate.HasValue)
                    {
                        currentStartDate = _timezoneHelper.ConvertToLocalTime(currentStartDate, userTimezone);
                        currentEndDate = _timezoneHelper.ConvertToLocalTime(currentEndDate, userTimezone);
                        // When both a filter and a custom range are given, these categories
                        // replace the filter-based ones.
                        categories = GenerateCategoriesByDateRange(currentStartDate, currentEndDate);
                        // A range from the 1st to the 7th spans midnight to the last tick of the
                        // 7th, so this is just under 7 days; the value is passed to
                        // FormatDateForGrouping below.
                        duration = (currentEndDate - currentStartDate).TotalDays;
                    }
                }

                // Each category adds exactly one entry to revenues, so revenues stays
                // index-aligned with Xaxis, and a category with no matching days gets 0.
                foreach (var category in categories)
                {
                    // Each day's Date string, formatted with the user's date format, is parsed
                    // back and re-bucketed by FormatDateForGrouping with the same FilterBy and
                    // duration. Only days whose bucket key equals the category are summed; days
                    // matching no category add nothing here.
                    var totalAmount = currentRevenue.Where(rev =>
                        FormatDateForGrouping(DateTime.Parse(rev.Date), dto.FilterBy, duration) == category).Sum(rev => (double)rev.TotalAmount);
                    // The totals are rounded only when building Data. TotalAmount below sums the
                    // unrounded values and prints them with two decimals, prefixed by the
                    // currency's first letter, so "USD" gives "U 1,234.50".
                    revenues.Add(totalAmount);
                }

                // === 8. Return formatted response ===
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Revenue fetch successfully",
                    Data = new UserRevenueResponse
                    {
                        Xaxis = categories,
                        Data = revenues.Select(r => Math.Round(r, 0)).ToList(),
                        TotalAmount = $"{userCurrency[0]} {revenues.Sum():N2}",
                        ProgressPercentage = percentChange
                    }
                };
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when one exists, since it usually
                // carries the underlying database error.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Outside export mode, the token's user id, timezone and date format replace the userId
        /// argument and the defaults. The method returns one entry per local calendar day that has
        /// at least one deal snapshot.
        /// </summary>
        private async Task<List<RevenueResponseDto>> GetRevenueByUsers(DateTime startDate, DateTime endDate, string userTeamId, Guid userId, bool isExportingReport = false)
        {
            var userTimezone = "America/Los_Angeles";
            var authUserId = userId;
            var userDateformat = "dd MMMM, yyyy";

            if (!isExportingReport)
            {
                userTimezone = _jwtToken.ExtractTimezone();
                authUserId = _jwtToken.ExtractUserId();
                userDateformat = _jwtToken.ExtractDateFormat();
            }

            // The parent id identifies the account owner whose deals are visible at the widest
            // scope.
            var parentId = await _getParent.GetParentIdAsync(authUserId);

            var visibilityLevel = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Dashboard");

            // 1. Fetch filtered deals based on authenticated user
            List<Deal> filteredDeals = new List<Deal>();
            // Owners and users with All visibility get every won deal owned by the parent account,
            // matched by the board named "Won".
            if (parentId == authUserId || visibilityLevel == RoleEnums.VisibilityLevel.All)
            {
                filteredDeals = await _dbContext.Deals
                    .AsNoTracking()
                    .Include(d => d.DealTeams)
                    .Include(d => d.DealUsers)
                    .Include(d => d.Board)
                    .Where(d => d.Board.Name == "Won" && d.UserId == parentId)
                    .ToListAsync();
            }
            else
            {
                // Team visibility covers won deals linked to any of the caller's teams, or to the
                // caller directly through DealUsers.
                if (visibilityLevel == RoleEnums.VisibilityLevel.Team)
                {
                    List<Guid> TeamIds = await _dbContext.UserTeams
                    .Where(x => x.UserId == authUserId)
                    .Select(x => x.TeamId)
                    .ToListAsync();

                    filteredDeals = await _dbContext.Deals
                    .AsNoTracking()
                    .Include(d => d.DealTeams)
                    .Include(d => d.DealUsers)
                    .Include(d => d.Board)
                    .Where(d => d.Board.Name == "Won" &&
                        (d.DealTeams.Any(dt => TeamIds.Contains(dt.TeamId)) ||
                        d.DealUsers.Any(dt => dt.UserId == authUserId)))
                    .ToListAsync();

                }
                else
                {
                    // The narrowest scope includes only won deals where the caller is listed in
                    // DealUsers.
                    filteredDeals = await _dbContext.Deals
                        .AsNoTracking()
                        .Include(d => d.DealUsers)
                        .Include(d => d.DealTeams)
                        .Include(d => d.Board)
                        .Where(d => d.Board.Name == "Won" &&
                            d.DealUsers.Any(dt => dt.UserId == authUserId))
                        .ToListAsync();
                }
            }

            // 2. Filter deals within date range
            var filteredDealsByDate = filteredDeals
                .Where(d => (d.CreatedAt >= startDate && d.CreatedAt <= endDate) ||
                            (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate))
                .ToList();

            // 3. Further filter by user team if provided
            if (!string.IsNullOrEmpty(userTeamId))
            {
                // The date check above runs in memory on the loaded won deals and keeps a deal if
                // either its CreatedAt or its UpdatedAt lies in the range. This optional id is
                // matched against both user ids and team ids; a value that is not a GUID makes
                // Guid.Parse throw, which reaches the caller's catch.
                filteredDealsByDate = filteredDealsByDate
                    .Where(d => d.DealUsers.Any(du => du.UserId == Guid.Parse(userTeamId)) ||
                                d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(userTeamId)))
                    .ToList();
            }

            // 4. Create snapshots with Date + Amount for grouping
            var snapshots = filteredDealsByDate
                .SelectMany(d => new[]
                {
            new { Date = d.CreatedAt, Deal = d },
            new { Date = d.UpdatedAt, Deal = d }
                })
                .DistinctBy(s => (_timezoneHelper.ConvertToLocalTime(s.Date, userTimezone).Date, s.Deal.Id)); // a deal made and changed on one day counts once

            // 5. Group by date (day level) and calculate revenue per day
            var groupedRevenue = snapshots
                .GroupBy(d => _timezoneHelper.ConvertToLocalTime(d.Date, userTimezone).Date)
                .Select(g => new RevenueResponseDto
                {
                    Date = g.Key.ToString(userDateformat),
                    TotalAmount = g.Sum(d => d.Deal.Amount ?? 0)
                })
                .ToList();

            // Each kept deal contributes a snapshot for both its creation day and its update day,
            // and snapshots are not checked against the range again. A deal of 500 created Monday
            // and updated Wednesday therefore adds 500 to each day, for 1000 in all; a null Amount
            // counts as 0.
            return groupedRevenue;
        }

        /// <summary>
        /// Takes summed totals and returns a whole-number percent, capped at 100 with no lower
        /// bound. For example, 150 against 100 gives 50, 300 against 100 gives 100 after the cap,
        /// and 0 against 100 gives -100. Math.Round uses banker's rounding, so 12.5 becomes 12.
        /// </summary>
        private static double CalculatePercentageChange(double currentRevenue, double previousRevenue)
        {
            // Case 1: No data in both
            if (currentRevenue == 0 && previousRevenue == 0)
                return 0;

            // Case 2: No previous data, but some current data
            if (previousRevenue == 0)
                return 100;

            // Case 3: Normal math
            var diff = ((currentRevenue - previousRevenue) / previousRevenue) * 100;

            // Case 4: Current data is higher, but limit to 100% max
            return Math.Min(Math.Round(diff), 100);
        }

        /// <summary>
        /// Only the current period is resolved, and timezone and user come from the token alone.
        /// </summary>
        public async Task<ResponseType> GetUsersDeals(DashboardFilteringDto dto)
        {
            try
            {
                // === 1. Determine user's timezone ===
                var userTimezone = _jwtToken.ExtractTimezone();

                // === 2. Initialize defaults ===
                List<string>? categories = null;
                double? duration = 0;
                var totalTicketsCountData = new List<int>();
                var totalOpenDealsCountData = new List<int>();
                var totalWonDealsCountData = new List<int>();
                var totalLostDealsCountData = new List<int>();
                var currentStartDate = DateTime.MinValue;
                var currentEndDate = DateTime.MinValue;
                // This value is replaced by the GetDealsByUser result below.
                var dealsByUserResponse = new List<DealsByUserResponseDto>();

                // === 3. Apply filter logic ===
                if (dto.FilterBy.HasValue)
                {
                    (currentStartDate, currentEndDate, _, _) = GetFilteredDates(dto.FilterBy.Value, false);
                    // GetFilteredDates' two previous-period bounds are discarded; only the current
                    // bounds are converted to UTC.
                    currentStartDate = _timezoneHelper.ConvertToUtc(currentStartDate, userTimezone);
                    currentEndDate = _timezoneHelper.ConvertToUtc(currentEndDate, userTimezone);
                }

                // === 4. Handle custom date range ===
                if (dto.StartDate.HasValue)
                {
                    // As in GetUsersRevenue, a full custom range overrides the FilterBy bounds.
                    if (dto.EndDate.HasValue)
                    {
                        var parsedStart = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day, 0, 0, 0);
                        var parsedEnd = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                        currentStartDate = _timezoneHelper.ConvertToUtc(parsedStart, userTimezone);
                        currentEndDate = _timezoneHelper.ConvertToUtc(parsedEnd, userTimezone);
                    }
                }

                // === 5. Fetch Dashboard Deals data ===
                var dealsByUser = await GetDealsByUser(currentStartDate, currentEndDate, dto.DealsUserTeamId);
                dealsByUserResponse = dealsByUser;

                // Convert from UTC to User timezone
                if (dto.FilterBy.HasValue)
                {
                    currentStartDate = _timezoneHelper.ConvertToLocalTime(currentStartDate, userTimezone);
                    currentEndDate = _timezoneHelper.ConvertToLocalTime(currentEndDate, userTimezone);
                    categories = GenerateCategoriesByFilter(dto.FilterBy.Value, currentStartDate, currentEndDate);
                }

                if (dto.StartDate.HasValue)
                {
                    if (dto.EndDate.HasValue)
                    {
                        currentStartDate = _timezoneHelper.ConvertToLocalTime(currentStartDate, userTimezone);
                        currentEndDate = _timezoneHelper.ConvertToLocalTime(currentEndDate, userTimezone);
                        categories = GenerateCategoriesByDateRange(currentStartDate, currentEndDate);
                        duration = (currentEndDate - currentStartDate).TotalDays;
                    }
                }

                // Initialize result lists
                var totalDealsCount = new List<int>();
                var labels = new List<string>();

                // Only process if DealsUserTeamId is present and non-empty
                if (!string.IsNullOrEmpty(dto.DealsUserTeamId))
                {
                    // The data and labels lists are filled only when a team or user id was
                    // supplied; otherwise both are empty while users still holds every returned
                    // entry.
                    foreach (var deal in dealsByUserResponse)
                    {
                        // The count and name for a user are added in the same pass, so data and
                        // labels stay index-aligned.
                        totalDealsCount.Add(deal.TotalTickets);
                        labels.Add(deal.UserName);
                    }
                }

                // === 8. Return formatted response ===
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Deals by User fetch successfully",
                    Data = new
                    {
                        data = totalDealsCount,
                        users = dealsByUserResponse,
                        labels = labels
                    }
                };
            }
            catch (Exception ex)
            {
                // Errors use the same shape as GetUsersRevenue, preferring the inner exception's
                // message.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
    }
}
