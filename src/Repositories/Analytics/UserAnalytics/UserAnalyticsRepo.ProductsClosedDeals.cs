/*
 * Builds time-bucketed chart data for a selected user or team. GetProducts counts the account's
 * products created by that user, and GetClosedDeals counts deals on a board named "Won" in a given
 * pipeline that are assigned to that user or team. Both methods follow the same path: read the
 * timezone, date format and user from the JWT, resolve the account owner's id, turn the chosen
 * period or explicit range into UTC bounds, query, convert each row's date back to local time, and
 * group the rows under period labels from the shared analytics repo. Results come back as parallel
 * lists of labels, counts and per-period items, and failures come back as 404, 400 or 500
 * responses.
 */
using obnora.Configurations;
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using obnora.Utils.Helper.TimezoneHelpers;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.Enums.Analytics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace obnora.Repositories.Analytics.UserAnalytics
{
    public partial class UserAnalyticsRepo : IUserAnalyticsRepo
    {
        /// <summary>
        /// On success the three lists in Data line up by index: entry i of counts and of
        /// categoryData belongs to the i-th label in categories.
        /// </summary>
        public async Task<ResponseType> GetProducts(UserAnalyticsFilter dto) 
        {
            try
            {
                // Getting Timezone and Dateformat of logged in user
                string userTimezone = _jwtToken.ExtractTimezone();
                // The same format string is used to write dates out and, further down, to read
                // them back with ParseExact, so it has to survive that round trip.
                string userDateformat = _jwtToken.ExtractDateFormat();

                // Get the ParentId of the logged-in user
                var userId = _jwtToken.ExtractUserId();
                ExtractParentId extractParentId = new ExtractParentId(_dbContext);
                // Rows are stored under the account owner's id, so the query filters by parentId,
                // and the caller's own id appears only as the creator filter.
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                List<string> formattedDates = null;
                double? duration = 0;
                // If neither FilterBy nor a full start and end date is given, both bounds stay
                // DateTime.MinValue and go on to the query and label generation as they are.
                DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue;

                // Filter by Days/Weeks/Months/Years
                if (dto.FilterBy.HasValue)
                {
                    (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                    startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
                    // The end bound is the last tick of the end day in local time, so a row
                    // stamped late on that day still counts. For example, an end day of 10 March
                    // becomes 10 March 23:59:59.9999999 before it is converted to UTC.
                    endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);
                }

                // Filter by Start and End Date
                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    // An explicit start and end date replace any bounds computed from FilterBy,
                    // but FilterBy still chooses the label generator further down. Only the
                    // calendar day of StartDate is kept here.
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    // Convert dates to UTC using the user's timezone before proceeding
                    startDate = _timezoneHelper.ConvertToUtc(startDate, userTimezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate, userTimezone);
                }

                // Without a userTeamId the method returns 400. A value that is not a Guid makes
                // Guid.Parse throw, and the catch reports it as a 500.
                if (!string.IsNullOrEmpty(dto.userTeamId))
                {
                    // Fetch products of the parent account created by the selected user
                    var products = await _dbContext.Products.AsNoTracking().Include(p => p.User).Where(p =>
                        p.UserId == parentId && p.CreatedById == Guid.Parse(dto.userTeamId) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate))).ToListAsync();

                    // A 404 is returned when no product of the account was created by that user
                    // and created or updated inside the window.
                    if (products.Count() <= 0) return new ResponseType { StatusCode = 404, Message = "No products found!", };

                    // Select the important feilds and convert to local timezone
                    var cat = products.Select(p => new {
                        p.Id,
                        p.Name,
                        CreatedAt = _timezoneHelper.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDateformat),
                        UpdatedAt = _timezoneHelper.ConvertToLocalTime(p.UpdatedAt, userTimezone).ToString(userDateformat)
                    });

                    // The bounds go back to local time so that the generated labels use the same
                    // local dates as the grouping keys below.
                    startDate = _timezoneHelper.ConvertToLocalTime(startDate, userTimezone);
                    endDate = _timezoneHelper.ConvertToLocalTime(endDate, userTimezone);

                    // Group Products by time
                    formattedDates = dto.FilterBy.HasValue ? _analyticsSharedRepo.GenerateCategoriesByFilter(dto.FilterBy.Value, startDate, endDate) : _analyticsSharedRepo.GenerateCategoriesByDateRange(startDate, endDate);
                    // This is start minus end, so a range from the 1st to the 7th gives about -7
                    // days. FormatDateForGrouping receives the value as it is.
                    duration = (startDate - endDate).TotalDays;

                    // Each product is keyed by the later of its local created and updated dates,
                    // both parsed back from their formatted strings. A product whose key matches
                    // none of the generated labels is left out of the response.
                    var DateGroupedData = cat
                        .GroupBy(p => _analyticsSharedRepo.FormatDateForGrouping(DateTime.ParseExact(p.CreatedAt, userDateformat, CultureInfo.CurrentCulture).CompareTo(DateTime.ParseExact(p.UpdatedAt, userDateformat, CultureInfo.CurrentCulture)) >= 0 ? DateTime.ParseExact(p.CreatedAt, userDateformat, CultureInfo.CurrentCulture) : DateTime.ParseExact(p.UpdatedAt, userDateformat, CultureInfo.CurrentCulture), dto.FilterBy, duration))
                        .ToDictionary(g => g.Key, g => g.ToList());

                    List<int> counts = new();
                    List<dynamic> categoryData = new();

                    // Walking the generated labels rather than the groups gives every period a
                    // slot, in label order, even when it holds no products.
                    foreach (var period in formattedDates)
                    {
                        // TryGetValue leaves productsInCategory null for a period with no
                        // products, and the null checks below turn that into a count of 0 and an
                        // empty list.
                        DateGroupedData.TryGetValue(period, out var productsInCategory);
                        // Each listed product shows its created date and repeats the period's
                        // total count, even though its period was chosen by the later of its
                        // created and updated dates.
                        counts.Add(productsInCategory?.Count() ?? 0);

                        // Convert productsInCategory into a list of objects with all required properties
                        categoryData.Add(new
                        {
                            products = productsInCategory?.Select(p => new {
                                date = p.CreatedAt,
                                name = p.Name,
                                count = productsInCategory.Count()
                            }).Cast<object>().ToList() ?? new List<object>()
                        });
                    }
                
                    return new ResponseType { StatusCode = 200, Message = "Products fetched successfully.", Data = new { categories = formattedDates, counts = counts, categoryData = categoryData } };
                }
                
                return new ResponseType { StatusCode = 400, Message = "Either user or team must be selected.", };
            }
            catch (Exception e)
            {
                // Any exception, including parse and database errors, becomes a 500 that carries
                // the inner exception's message when there is one.
                return new ResponseType { StatusCode = 500, Message = e.InnerException?.Message ?? e.Message };
            }       
        }

        /// <summary>
        /// Uses the same flow and response shape as GetProducts. The rows are won deals of
        /// dto.dealsClosedPipelineId, keyed by a closing date in place of the product dates.
        /// </summary>
        public async Task<ResponseType> GetClosedDeals(UserAnalyticsFilter dto) 
        {
            try
            {
                // Getting Timezone and Dateformat of logged in user
                string userTimezone = _jwtToken.ExtractTimezone();
                string userDateformat = _jwtToken.ExtractDateFormat();

                // Get the ParentId of the logged-in user
                var userId = _jwtToken.ExtractUserId();
                ExtractParentId extractParentId = new ExtractParentId(_dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                List<string> formattedDates = null;
                double? duration = 0;
                DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue;

                // Filter by Days/Weeks/Months/Years
                if (dto.FilterBy.HasValue)
                {
                    (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                    startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);
                }

                // Filter by Start and End Date
                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    // Convert dates to UTC using the user's timezone before proceeding
                    startDate = _timezoneHelper.ConvertToUtc(startDate, userTimezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate, userTimezone);
                }

                // userTeamId is matched against both DealUsers.UserId and DealTeams.TeamId, so the
                // one field serves for either a user or a team. A missing or malformed
                // dealsClosedPipelineId makes Guid.Parse throw inside the query, which ends as a
                // 500.
                if (!string.IsNullOrEmpty(dto.userTeamId))
                {
                    // Fetch won deals of the selected pipeline assigned to the selected user or team
                    var deals = await _dbContext.Deals.AsNoTracking().Include(d => d.Board).Include(d => d.DealUsers).Include(d => d.DealTeams).Where(d => d.UserId == parentId &&
                    ((d.CreatedAt >= startDate && d.CreatedAt <= endDate) || (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate)) && d.Board.Name == "Won" && d.Board.PipelineId == Guid.Parse(dto.dealsClosedPipelineId) && (d.DealUsers.Any(pu => pu.UserId == Guid.Parse(dto.userTeamId)) || d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(dto.userTeamId)))).ToListAsync();

                    // A 404 is returned when no deal of the account sits on a "Won" board of that
                    // pipeline with a matching user or team inside the window.
                    if (deals.Count() <= 0) return new ResponseType { StatusCode = 404, Message = "No deals found", };

                    // Select the important feilds and convert to local timezone
                    var cat = deals.Select(d => new {
                        d.Id,
                        d.Name,
                        ClosedDate = _timezoneHelper.ConvertToLocalTime(d.CreatedAt > d.UpdatedAt ? d.CreatedAt : d.UpdatedAt, userTimezone).ToString(userDateformat)
                    });

                    startDate = _timezoneHelper.ConvertToLocalTime(startDate, userTimezone);
                    endDate = _timezoneHelper.ConvertToLocalTime(endDate, userTimezone);

                    // Group Deals by time
                    formattedDates = dto.FilterBy.HasValue ? _analyticsSharedRepo.GenerateCategoriesByFilter(dto.FilterBy.Value, startDate, endDate) : _analyticsSharedRepo.GenerateCategoriesByDateRange(startDate, endDate);
                    // As in GetProducts, this is start minus end in days, passed unchanged to
                    // FormatDateForGrouping.
                    duration = (startDate - endDate).TotalDays;

                    // The closing date built above, which is the later of CreatedAt and UpdatedAt
                    // in local time, is parsed back with the user's format to find each deal's
                    // period key.
                    var DateGroupedData = cat
                        .GroupBy(d => _analyticsSharedRepo.FormatDateForGrouping(DateTime.ParseExact(d.ClosedDate, userDateformat, CultureInfo.CurrentCulture), dto.FilterBy, duration))
                        .ToDictionary(g => g.Key, g => g.ToList());

                    List<int> counts = new();
                    List<dynamic> categoryData = new();

                    // Every generated label gets an entry, so periods without deals appear with 0
                    // and an empty deals list.
                    foreach (var period in formattedDates)
                    {
                        DateGroupedData.TryGetValue(period, out var dealsInCategory);
                        counts.Add(dealsInCategory != null ? dealsInCategory.Count() : 0);

                        // Convert dealsInCategory into a list of objects with all required properties
                        categoryData.Add(new
                        {
                            deals = dealsInCategory?.Select(d => new {
                                date = d.ClosedDate,
                                name = d.Name,
                            }).Cast<object>().ToList() ?? new List<object>()
                        });
                    }

                    return new ResponseType { StatusCode = 200, Message = "Deals fetched successfully.", Data = new { categories = formattedDates, counts = counts, categoryData = categoryData } };
                }
                
                return new ResponseType { StatusCode = 400, Message = "Either user or team must be selected.", };
            }
            catch (Exception e)
            {
                return new ResponseType { StatusCode = 500, Message = e.InnerException?.Message ?? e.Message };
            }     
        }
    }
}
