/*
 * Builds chart data for a selected user or team over a date window. GetOrganizationsContacts loads
 * the contacts and organizations created or updated in the window, buckets them by a date key from
 * the shared analytics repo, and counts each bucket against category labels that the same repo
 * generates for the window. GetMovedDeals buckets deals the same way and also builds
 * per-transition series labelled "FromBoard-to-ToBoard", counting board moves per date key. Both
 * methods first resolve the parent account id and a UTC range, run their queries on it, then
 * convert the range back to local time so that labels and bucket keys are in the user's timezone.
 */
using obnora.Configurations;
using obnora.DTO.Analytics.Module.Deal;
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace obnora.Repositories.Analytics.UserAnalytics
{
    public partial class UserAnalyticsRepo : IUserAnalyticsRepo
    {
        /// <summary>
        /// Returns 400 when no user or team id is given and 500 on any exception; otherwise returns
        /// 200 with label-aligned counts and per-label detail lists for contacts and organizations.
        /// </summary>
        public async Task<ResponseType> GetOrganizationsContacts(UserAnalyticsFilter dto)
        {
            try
            {
                string userTimezone = _jwtToken.ExtractTimezone();
                string userDateformat = _jwtToken.ExtractDateFormat();

                Guid userId = _jwtToken.ExtractUserId();

                ExtractParentId extractParentId = new ExtractParentId(_dbContext);
                // Both queries match records owned by this parent id, not by the caller's own id.
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                List<string>? labels = null;
                double? duration = 0;

                // Initialize StartDate and EndDate
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;

                // Check if FilterBy is provided
                if (dto.FilterBy != null)
                {
                    // Get StartDate and EndDate from FilterBy
                    (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);
                    startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
                    // One day minus one tick puts the bound on the last instant of the end day, so
                    // the inclusive <= test covers that whole day once converted to UTC.
                    endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);
                }

                // Check if StartDate and EndDate are provided
                if (dto.StartDate.HasValue)
                {
                    // Both dates must be present; a start without an end leaves the preset range,
                    // or MinValue, in place. Because this runs after the preset block, custom
                    // dates take precedence when both are given.
                    if (dto.EndDate.HasValue)
                    {
                        DateTime currentTime = DateTime.Now;
                        startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                        endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                        startDate = _timezoneHelper.ConvertToUtc(startDate, userTimezone);
                        endDate = _timezoneHelper.ConvertToUtc(endDate, userTimezone);
                    }
                }

                if (!string.IsNullOrEmpty(dto.userTeamId))
                {
                    // A contact qualifies when it belongs to the parent account, was created or
                    // updated inside the window, and is linked to the given id either as a team or
                    // as a user. Whole entities are loaded here because the projection and
                    // grouping below run in memory.
                    var contacts = await _dbContext.Contacts
                              .AsNoTracking()
                              .Include(c => c.ContactTeams)
                              .Include(c => c.ContactUsers)
                              .Where(c => c.UserId == parentId && ((c.CreatedAt >= startDate && c.CreatedAt <= endDate) || (c.UpdatedAt >= startDate && c.UpdatedAt <= endDate))
                              && (c.ContactTeams.Any(ct => ct.TeamId == Guid.Parse(dto.userTeamId!)) || c.ContactUsers.Any(cu => cu.UserId == Guid.Parse(dto.userTeamId!)))).ToListAsync();


                    // Organizations are filtered on the same three conditions, using their own
                    // team and user link tables.
                    var organizations = await _dbContext.Organizations
                              .AsNoTracking()
                              .Include(c => c.OrganizationTeams)
                              .Include(c => c.OrganizationUsers)
                              .Where(c => c.UserId == parentId && ((c.CreatedAt >= startDate && c.CreatedAt <= endDate) || (c.UpdatedAt >= startDate && c.UpdatedAt <= endDate))
                              && (c.OrganizationTeams.Any(ct => ct.TeamId == Guid.Parse(dto.userTeamId!)) || c.OrganizationUsers.Any(cu => cu.UserId == Guid.Parse(dto.userTeamId!)))).ToListAsync();

                    // Step 2: Project into specific data structure
                    var projectedContacts = contacts.Select(p => new
                    {
                        Id = p.Id,
                        Name = p.FirstName + " " + (p.LastName != null ? p.LastName : ""),
                        CreatedAt = _timezoneHelper.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDateformat),
                        UpdatedAt = _timezoneHelper.ConvertToLocalTime(p.UpdatedAt, userTimezone).ToString(userDateformat)
                    });

                    // Organization names are used as stored, whereas contact names join first and
                    // last name with a space, which leaves a trailing space when there is no last
                    // name. In both projections the timestamps are local times formatted with the
                    // user's date format, and later grouping parses those strings back.
                    var projectedOrganizations = organizations.Select(p => new
                    {
                        Id = p.Id,
                        Name = p.Name,
                        CreatedAt = _timezoneHelper.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDateformat),
                        UpdatedAt = _timezoneHelper.ConvertToLocalTime(p.UpdatedAt, userTimezone).ToString(userDateformat),
                    });

                    //Adjust startDate and endDate to the correct timezone

                    startDate = _timezoneHelper.ConvertToLocalTime(startDate, userTimezone);
                    // The bounds go back to local time so that the generated labels describe the
                    // user's days rather than UTC ones; the queries have already run with the UTC
                    // values.
                    endDate = _timezoneHelper.ConvertToLocalTime(endDate, userTimezone);

                    //Generate catogeries by filters
                    labels = dto.FilterBy != null
                        ? _analyticsSharedRepo.GenerateCategoriesByFilter(dto.FilterBy.Value, startDate, endDate)
                        : _analyticsSharedRepo.GenerateCategoriesByDateRange(startDate, endDate);

                    //Calculate Duration
                    duration = (startDate - endDate).TotalDays;

                    // Each contact is bucketed by the later of its created and updated times, with
                    // created winning a tie, after parsing the formatted strings back with the
                    // same format and the current culture. Any detail the date format leaves out,
                    // such as time of day, is gone before the key is computed. The key from
                    // FormatDateForGrouping must equal a generated label text for the bucket to be
                    // counted.
                    var groupedContacts = projectedContacts
                              .GroupBy(p => _analyticsSharedRepo.FormatDateForGrouping(DateTime.ParseExact(p.CreatedAt, userDateformat, CultureInfo.CurrentCulture).CompareTo(DateTime.ParseExact(p.UpdatedAt, userDateformat, CultureInfo.CurrentCulture)) >= 0 ? DateTime.ParseExact(p.CreatedAt, userDateformat, CultureInfo.CurrentCulture) : DateTime.ParseExact(p.UpdatedAt, userDateformat, CultureInfo.CurrentCulture), dto.FilterBy, duration))
                              .ToDictionary(g => g.Key, g => g.ToList());



                    // Organizations are bucketed the same way as contacts, by the later of their
                    // created and updated times.
                    var groupedOrganizations = projectedOrganizations
                              .GroupBy(p => _analyticsSharedRepo.FormatDateForGrouping(DateTime.ParseExact(p.CreatedAt, userDateformat, CultureInfo.CurrentCulture).CompareTo(DateTime.ParseExact(p.UpdatedAt, userDateformat, CultureInfo.CurrentCulture)) >= 0 ? DateTime.ParseExact(p.CreatedAt, userDateformat, CultureInfo.CurrentCulture) : DateTime.ParseExact(p.UpdatedAt, userDateformat, CultureInfo.CurrentCulture), dto.FilterBy, duration))
                              .ToDictionary(g => g.Key, g => g.ToList());

                    // Initialize lists for chart data
                    List<int> contactValues = new List<int>();
                    // contactValues[i] and contactsData[i] both belong to labels[i]; the
                    // organization lists use the same indexing.
                    List<object> contactsData = new List<object>(); // List of arrays for each label
                    List<int> organizationValues = new List<int>();
                    List<object> organizationsData = new List<object>();

                    // Populate lists based on labels
                    foreach (var label in labels)
                    {
                        // When a label has no bucket, the out value is null, and the next lines
                        // turn that into a zero count and an empty chart list. Buckets whose key
                        // matches no label are never read, so they do not appear in the response.
                        groupedContacts.TryGetValue(label, out var contactsInCategory);
                        groupedOrganizations.TryGetValue(label, out var organizationsInCategory);

                        contactValues.Add(contactsInCategory?.Count ?? 0);
                        organizationValues.Add(organizationsInCategory?.Count ?? 0);

                        // Each chart row repeats its bucket's total, so for a label with three
                        // contacts every one of the three rows carries count 3. The date shown is
                        // the formatted creation time, even when the bucket was chosen from the
                        // update time.
                        contactsData.Add(new
                        {
                            chart = contactsInCategory?.Select(p => new
                            {
                                date = p.CreatedAt,
                                status = p.Name,
                                count = contactsInCategory.Count
                            }).Cast<object>().ToList() ?? new List<object>()
                        });

                        organizationsData.Add(new
                        {
                            chart = organizationsInCategory?.Select(p => new
                            {
                                date = p.CreatedAt,
                                status = p.Name,
                                count = organizationsInCategory.Count
                            }).Cast<object>().ToList() ?? new List<object>()
                        });

                    }

                    // label, countValues and organizationsCount are parallel arrays of equal
                    // length, with one entry per generated label.
                    var responseStructure = new
                    {
                        label = labels,
                        countValues = contactValues,
                        organizationsCount = organizationValues,
                        contacts = contactsData,
                        organizations = organizationsData
                    };

                    return new ResponseType
                    {
                        StatusCode = 200,
                        Message = "Contacts and organizations fetched successfully.",
                        Data = responseStructure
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
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Returns 200 with deal movement data, or 500 with the exception message when anything
        /// throws, including a userTeamId that does not parse as a Guid.
        /// </summary>
        public async Task<ResponseType> GetMovedDeals(UserAnalyticsFilter dto)
        {
            try
            {
                string userTimezone = _jwtToken.ExtractTimezone();
                string userDateformat = _jwtToken.ExtractDateFormat();

                Guid userId = _jwtToken.ExtractUserId();
                ExtractParentId extractParentId = new ExtractParentId(_dbContext);
                // The deal queries below match rows owned by this parent id.
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                // Initialize StartDate and EndDate
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;

                // Check if FilterBy is provided
                if (dto.FilterBy != null)
                {
                    // Get StartDate and EndDate from FilterBy
                    (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);
                    startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
                    // The end bound becomes the last tick of the end day before it is converted to
                    // UTC.
                    endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);
                }

                // Check if StartDate and EndDate are provided
                if (dto.StartDate.HasValue)
                {
                    // Both custom dates must be present, and when they are they override the
                    // preset range because this block runs second.
                    if (dto.EndDate.HasValue)
                    {
                        DateTime currentTime = DateTime.Now;
                        startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                        endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                        startDate = _timezoneHelper.ConvertToUtc(startDate, userTimezone);
                        endDate = _timezoneHelper.ConvertToUtc(endDate, userTimezone);
                    }
                }

                // Loads the boards that hold at least one moved deal (MovedFrom set) of the parent
                // account, updated inside the window and linked to the id as user or team,
                // together with just the qualifying deals of each board. Moves are tested on
                // UpdatedAt only, whereas the next query also accepts CreatedAt.
                var agentDeals = await _dbContext.Boards.Include(b => b.Deals)
                .ThenInclude(d => d.MovedFrom)
                .Include(b => b.Pipeline)
                .ThenInclude(p => p.Boards)
                .Where(board => board.Deals.Any(d => d.UserId == parentId && d.MovedFrom != null && d.UpdatedAt >= startDate && d.UpdatedAt <= endDate
                && (d.DealUsers.Any(du => du.UserId == Guid.Parse(dto.userTeamId)) || d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(dto.userTeamId))))) // Ensure the board has deals
                .Select(board => new
                {
                    Board = board,
                    Deals = board.Deals
                        .Where(d => d.MovedFrom != null && d.UpdatedAt >= startDate && d.UpdatedAt <= endDate
                        && (d.DealUsers.Any(du => du.UserId == Guid.Parse(dto.userTeamId)) || d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(dto.userTeamId)))) // Ensure each deal passes the condition
                })
                .ToListAsync();

                // Loads every deal of the parent account created or updated in the window for the
                // id, moved or not, with its current board, that board's pipeline and its previous
                // board. A deal with no MovedFrom is later reported as moved from "Deal Creation".
                // This list drives the per-label counts, the dataset names and the detail rows.
                var userDeals = await _dbContext.Deals
                    .AsNoTracking()
                    .Include(d => d.Board)
                        .ThenInclude(b => b.Pipeline)
                    .Include(d => d.MovedFrom)
                    .Where(d => d.UserId == parentId && (d.CreatedAt >= startDate && d.CreatedAt <= endDate || d.UpdatedAt >= startDate && d.UpdatedAt <= endDate) &&
                    (d.DealUsers.Any(du => du.UserId == Guid.Parse(dto.userTeamId)) ||
                     d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(dto.userTeamId))))
                    .ToListAsync();


                // Project the deals
                var projectedDeals = userDeals.Select(deal => new
                {
                    Id = deal.Id,
                    Index = deal.Board.Index,
                    MovedFrom = deal.MovedFrom != null ? deal.MovedFrom.Name : "Deal Creation",
                    MovedTo = deal.Board != null ? deal.Board.Name : "Deal Creation",
                    Date = _timezoneHelper.ConvertToLocalTime(deal.UpdatedAt, userTimezone).ToString(userDateformat),
                });

                //Adjust startDate and endDate to the correct timezone

                startDate = _timezoneHelper.ConvertToLocalTime(startDate, userTimezone);
                // The bounds return to local time so that the generated labels and the grouping
                // keys refer to the user's calendar.
                endDate = _timezoneHelper.ConvertToLocalTime(endDate, userTimezone);

                //Generate catogeries by filters
                List<string> labels = dto.FilterBy != null
                    ? _analyticsSharedRepo.GenerateCategoriesByFilter(dto.FilterBy.Value, startDate, endDate)
                    : _analyticsSharedRepo.GenerateCategoriesByDateRange(startDate, endDate);

                //Calculate Duration
                var duration = (startDate - endDate).TotalDays;

                // For each board, every qualifying deal becomes a transition label
                // "PreviousBoard-to-CurrentBoard" plus a date key, and the rows are counted per
                // (date key, label) pair; for example, two deals moved from Lead to Qualified in
                // the same bucket give one row with Count 2.
                var agentDealsData = agentDeals.SelectMany(agentDeal => agentDeal.Deals.Select(d => new
                {
                    label = d.MovedFrom.Name + "-to-" + agentDeal.Board.Name, // Trigger
                    status = d.Board.Index.ToString(), // Deal count
                    date = _analyticsSharedRepo.FormatDateForGrouping(d.UpdatedAt, dto.FilterBy, duration) // Grouping key
                }).GroupBy(p => new { p.date, p.label }) // Group by the processed date
                  .Select(group => new
                  {
                      Date = group.Key.date,
                      Label = group.Key.label,
                      Count = group.Count() // Aggregate count by label within the same date
                  }))
                .ToList();

                //Project the grouped data
                var groupedAgentsDeals = projectedDeals
                          .Select(d => new
                          {
                              label = d.MovedFrom + "-to-" + d.MovedTo, // Trigger
                              status = d.Index.ToString(), // Deal count
                              date = _analyticsSharedRepo.FormatDateForGrouping(DateTime.ParseExact(d.Date, userDateformat, CultureInfo.CurrentCulture), dto.FilterBy, duration) // Grouping key
                          })
                          .GroupBy(p => new { p.date, p.label }) // Group by the processed date
                          .Select(group => new
                          {
                              Name = group.Key.label,
                              Revenue = group.Count() // Aggregate count by label within the same date
                          })
                          .ToList();



                // Extract dataset labels dynamically from all unique Name values
                var movedTo = groupedAgentsDeals.Select(d => d.Name).ToList();

                //Copy the grouped data into a single list for pivoting
                var groupedDataOfAgentsDeals = agentDealsData
                    .ToList();

                // Group data by unique keys (Date and Index)
                var pivotedDataOfAgentsDealsSummary = groupedDataOfAgentsDeals
                    .GroupBy(d => d.Date) // Group by Date
                    .Select(group => new
                    {
                        Date = group.Key,
                        Label = group.First().Label,
                        Counts = groupedDataOfAgentsDeals
                            .Where(d => d.Date == group.Key)
                            .ToDictionary(d => d.Label, d => (double?)d.Count) // Convert quantity to Double
                    })
                    .ToList();

                // Dictionary to store dataset-wise QuantityChanges
                Dictionary<string, List<double?>> datasetValuesAgents = new();

                // Populate lists per dataset
                foreach (var label in movedTo)
                {
                    // For each dataset name, one value is built per pivot row, that is, per
                    // distinct date key among the moved deals in first-seen order, with 0 where
                    // that name has no moves under that key. Dataset names come from
                    // projectedDeals grouped by key and name, so a name seen under several keys
                    // appears more than once.
                    List<double?> labelSpecificValues = new();

                    foreach (var item in pivotedDataOfAgentsDealsSummary)
                    {
                        // For rows (X, Lead-to-Qualified, 1), (X, Qualified-to-Won, 1) and (Y,
                        // Lead-to-Qualified, 1), the pivot rows are X and Y, so Lead-to-Qualified
                        // gets [1, 1] and Qualified-to-Won gets [1, 0].
                        labelSpecificValues.Add(item.Counts.ContainsKey(label) ? item.Counts[label] : 0);
                    }

                    // The indexer assigns rather than adds, so a repeated name replaces its
                    // identical earlier list instead of throwing.
                    datasetValuesAgents[label] = labelSpecificValues;
                }

                // Deals are bucketed by the date key of their formatted update time, parsed back
                // with the user's format, in the same way the contacts method buckets its records.
                var groupedDeals = projectedDeals
                          .GroupBy(p => _analyticsSharedRepo.FormatDateForGrouping(DateTime.ParseExact(p.Date, userDateformat, CultureInfo.CurrentCulture), dto.FilterBy, duration))
                          .ToDictionary(g => g.Key, g => g.ToList());

                // Initialize lists for chart data
                List<double?> counts = new List<double?>();
                // counts[i] and charts[i] both belong to labels[i].
                List<object> charts = new List<object>(); // List of arrays for each label

                // Populate lists based on labels
                foreach (var label in labels)
                {
                    // A label with no bucket gives a zero count and an empty deal list; buckets
                    // whose key matches no label are skipped.
                    groupedDeals.TryGetValue(label, out var dealsInCategory);

                    counts.Add(dealsInCategory?.Count ?? 0);

                    // Each detail row repeats its bucket key as Month, alongside the formatted
                    // local date.
                    charts.Add(new
                    {
                        deals = dealsInCategory?.Select(p => new
                        {
                            Id = p.Id,
                            MovedFrom = p.MovedFrom,
                            MovedTo = p.MovedTo,
                            Index = p.Index,
                            Date = p.Date,
                            Month = _analyticsSharedRepo.FormatDateForGrouping(DateTime.ParseExact(p.Date, userDateformat, CultureInfo.CurrentCulture), dto.FilterBy, duration)

                        }).Cast<object>().ToList() ?? new List<object>()
                    });

                }

                // count is the total number of projected deals in the window, including any whose
                // bucket matched no label, so it can exceed the sum of counts.
                var movedDealsResponse = new
                {
                    label = labels,
                    datasetLabels = movedTo,
                    counts = counts,
                    datasetValues = datasetValuesAgents,
                    count = projectedDeals.Count(),
                    DealsChanges = charts
                };

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Dashboard fetched successfully.",
                    Data = movedDealsResponse
                };

            }
            catch (Exception ex)
            {
                // Any exception becomes a 500, using the inner exception's message when one
                // exists.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
    }
}
