/*
 * Builds dashboard chart labels and comparison periods, and answers the dashboard's pipeline and
 * email-account dropdown requests for the signed-in user. The label builders turn a date range
 * into one string per chart slot. GetPreviousPeriod and CalculateProgressPercentage compare a
 * period with the one just before it. The pipeline and email queries first read the user id from
 * the token, then find the account parent and the role's visibility level. Those decide which
 * records are read, and each result is wrapped in a ResponseType with a status code instead of
 * being thrown.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
          /// <summary>
          /// Returns one label per chart slot for a preset filter, stepping from startDate to
          /// endDate inclusive. The step is days for week and month presets, months for quarters,
          /// and a single label for Today and Yesterday. Any other enum value throws
          /// ArgumentException.
          /// </summary>
          private static List<string> GenerateCategoriesByFilter(
            Utils.Enums.Dashboard.DashboardFilterBy filterBy,
            DateTime startDate,
            DateTime endDate)
          {
            var categories = new List<string>();

            switch (filterBy)
            {
                case Utils.Enums.Dashboard.DashboardFilterBy.Today:
                    // Current day only
                    categories.Add(startDate.ToString("dd MMM")); // e.g., "29 Nov"
                    break;

                case Utils.Enums.Dashboard.DashboardFilterBy.Yesterday:
                    // Previous day only
                    categories.Add(startDate.ToString("dd MMM")); // e.g., "28 Nov"
                    break;

                case Utils.Enums.Dashboard.DashboardFilterBy.Week:
                    // Current week - day names from Mon to Sun
                    for (var date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        categories.Add(date.ToString("ddd")); // e.g., "Mon", "Tue"
                    }
                    break;

                case Utils.Enums.Dashboard.DashboardFilterBy.LastWeek:
                    // Last week - same as above but with previous week dates
                    for (var date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        categories.Add(date.ToString("ddd")); // e.g., "Mon", "Tue"
                    }
                    break;

                case Utils.Enums.Dashboard.DashboardFilterBy.Month:
                    // Current month - all dates
                    for (var date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        // Only the day number is kept, so a range that crosses a month boundary
                        // can repeat labels.
                        categories.Add(date.Day.ToString()); // Just the day number (1-30/31)
                    }
                    break;

                case Utils.Enums.Dashboard.DashboardFilterBy.LastMonth:
                    // Last month - all dates
                    for (var date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        categories.Add(date.Day.ToString()); // Just the day number (1-30/31)
                    }
                    break;

                case Utils.Enums.Dashboard.DashboardFilterBy.Quarter:
                    // Current quarter - month names for the quarter
                    for (var date = startDate; date <= endDate; date = date.AddMonths(1))
                    {
                        categories.Add(date.ToString("MMM")); // e.g., "Jan", "Feb", "Mar"
                    }
                    break;

                case Utils.Enums.Dashboard.DashboardFilterBy.LastQuarter:
                    // Last quarter - same as above
                    for (var date = startDate; date <= endDate; date = date.AddMonths(1))
                    {
                        categories.Add(date.ToString("MMM")); // e.g., "Jan", "Feb", "Mar"
                    }
                    break;

                default:
                    throw new ArgumentException("Invalid filter type");
            }

            return categories;
        }
       /// <summary>
       /// Chooses label granularity from the span length alone. Because TotalDays is fractional, a
       /// span of 7 days and 1 hour already falls into the day-number branch. Examples: a 5-day
       /// span gives weekday names, a 20-day span gives 1..21 style day numbers, a 200-day span
       /// gives month names, and a 400-day span gives years. When endDate is before startDate,
       /// daysDiff is negative, the first branch is taken and the loop adds nothing.
       /// </summary>
       public List<string> GenerateCategoriesByDateRange(DateTime startDate, DateTime endDate)
        {
            var categories = new List<string>();
            var daysDiff = (endDate - startDate).TotalDays;

            if (daysDiff <= 7)
            {
                // Day names for week
                for (var date = startDate; date <= endDate; date = date.AddDays(1))
                {
                    categories.Add(date.ToString("ddd")); // Mon, Tue, Wed
                }
            }
            else if (daysDiff <= 31)
            {
                // Days for month
                for (var date = startDate; date <= endDate; date = date.AddDays(1))
                {
                    categories.Add(date.Day.ToString()); // 1, 2, 3, ... 30
                }
            }
            else if (daysDiff <= 365)
            {
                // Months for year
                for (var date = startDate; date <= endDate; date = date.AddMonths(1))
                {
                    categories.Add(date.ToString("MMM"));
                }
            }
            else
            {
                // Years for multiple years
                for (var date = startDate; date <= endDate; date = date.AddYears(1))
                {
                    categories.Add(date.ToString("yyyy"));
                }
            }

            return categories;
        }

        private static DateTime GetQuarterStart(DateTime date)
        {
            // Month 1..12 maps to quarter 1..4, e.g. month 8 gives (7 / 3) + 1 = 3 and returns
            // July 1 of the same year, so the default arm is not reached for a valid DateTime.
            int quarter = (date.Month - 1) / 3 + 1;
            return quarter switch
            {
                1 => new(date.Year, 1, 1),
                2 => new(date.Year, 4, 1),
                3 => new(date.Year, 7, 1),
                4 => new(date.Year, 10, 1),
                _ => DateTime.MinValue
            };
        }

        /// <summary>
        /// Returns a window of the same length that ends one tick before the current one starts, so
        /// the two ranges never share an instant. For example, if the current range starts at
        /// midnight and ends one tick before midnight seven days later, the duration is 7 days
        /// minus one tick. prevEnd is then the start minus one tick, and prevStart is exactly seven
        /// days before the current start.
        /// </summary>
        private static (DateTime PrevStart, DateTime PrevEnd) GetPreviousPeriod(DateTime currentStartDate, DateTime currentEndDate)
        {
            // Calculate the duration of the current period
            var duration = currentEndDate - currentStartDate;

            // Calculate the end of the previous period (one tick before current start)
            var prevEnd = currentStartDate.AddTicks(-1);

            // Calculate the start of the previous period by subtracting the duration
            var prevStart = prevEnd - duration;

            return (prevStart, prevEnd);
        }

      /// <summary>
      /// Gives the change from previous to current as a whole-number percentage, capped at 100 from
      /// above only. Examples: 15 vs 10 gives 50, 30 vs 10 gives 200 capped to 100, 5 vs 10 gives
      /// -50 unchanged. Any growth from a zero baseline is reported as 100. Math.Round uses
      /// banker's rounding by default, so 12.5 becomes 12.
      /// </summary>
      private static double CalculateProgressPercentage(int current, int previous)
{
    if (current == 0 && previous == 0)
        return 0;

    if (previous == 0) // means last month count was 0 and current month is reached.
        return 100;

    var percentage = ((double)(current - previous) / previous) * 100;
    
    return Math.Min(Math.Round(percentage), 100);
}


        /// <summary>
        /// Routes the account parent, or a user whose Dashboard visibility is All, to the whole
        /// pipeline tree of the parent account, and routes everyone else to the single tree
        /// reachable through their own access. Exceptions from either path, including the child
        /// path which has no handler of its own, end here as a 500 with the innermost message when
        /// there is one.
        /// </summary>
        public async Task<Utils.ResponseTypes.ResponseType> GetPipelinesAndChildPipelines(string userTeamId)
        {
            try
            {
                Guid authUserId = _jwtToken.ExtractUserId();
                Guid parentId = await _getParent.GetParentIdAsync(authUserId);
                var visibilityLevel = new Utils.Helper.GetVisibilityLevel(_dbContext);
                Utils.Enums.RoleEnums.VisibilityLevel visibility = await visibilityLevel.GetVisibilityAsync(authUserId, "Dashboard");

                if (parentId == authUserId || visibility == Utils.Enums.RoleEnums.VisibilityLevel.All)
                {
                    return await FetchPipelinesForParent(parentId, userTeamId);
                }
                else
                {
                    return await FetchPipelinesForChildUser(authUserId, visibility, userTeamId);
                }
            }
            catch (Exception ex)
            {
                return new Utils.ResponseTypes.ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Lists every top-level pipeline owned by the parent account together with its children,
        /// sorted by name.
        /// </summary>
        private async Task<Utils.ResponseTypes.ResponseType> FetchPipelinesForParent(Guid parentId, string userTeamId)
        {
            var response = new Utils.ResponseTypes.ResponseType();
            try
            {

                Guid? userteamGuid = null;
                // The optional id is matched against both team ids and user ids below, so the
                // caller may pass either kind. An empty or unparsable value disables filtering.
                if (!string.IsNullOrEmpty(userTeamId) && Guid.TryParse(userTeamId, out Guid parsedGuid))
                {
                    userteamGuid = parsedGuid;
                }

                var pipelines = await _dbContext.Pipelines
                    .AsNoTracking()
                    .Include(p => p.Children)
                        .ThenInclude(p => p.PipelineUsers)
                    .Include(p => p.Children)
                        .ThenInclude(p => p.PipelineTeams)
                    .Include(p => p.PipelineUsers)
                    .Include(p => p.PipelineTeams)
                    .Where(p => p.ParentId == null && p.UserId == parentId)
                    .OrderBy(p => p.Name)
                    .ToListAsync();


                // The 404 is decided before the team/user filter, so a filter that removes every
                // pipeline still returns 200 with an empty list.
                if (!pipelines.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Pipelines not found!";
                    return response;
                }

                if (userteamGuid.HasValue)
                {
                    // A top-level pipeline survives if it, or any of its children, is assigned to
                    // the given team or user.
                    pipelines = [.. pipelines.Where(p =>
                        p.PipelineTeams.Any(pt => pt.TeamId == userteamGuid) ||
                        p.PipelineUsers.Any(pu => pu.UserId == userteamGuid) ||
                        p.Children.Any(c =>
                            c.PipelineTeams.Any(pt => pt.TeamId == userteamGuid) ||
                            c.PipelineUsers.Any(pu => pu.UserId == userteamGuid)))
                    ];
                }

                // Children are filtered again on their own assignment, so a parent kept only
                // because of one matching child shows just that child.
                var result = pipelines
                    .Select(pipeline => new
                    {
                        Id = pipeline.Id,
                        Name = pipeline.Name,
                        Children = pipeline.Children
                            .Where(c =>
                                (userteamGuid == null ||
                                c.PipelineTeams.Any(pt => pt.TeamId == userteamGuid) ||
                                c.PipelineUsers.Any(pu => pu.UserId == userteamGuid))) // Filter children
                            .Select(child => new
                            {
                                Id = child.Id,
                                Name = child.Name
                            })
                            .OrderBy(c => c.Name)
                            .ToList()
                    })
                    .OrderBy(p => p.Name)
                    .ToList();
                    
                response.StatusCode = 200;
                response.Message = "Pipelines fetched successfully!";
                response.Data = result;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Finds one pipeline the user may see, climbs to its top-level parent, and returns that
        /// single parent with its children. This is a single object, not the list that
        /// FetchPipelinesForParent returns.
        /// </summary>
        private async Task<Utils.ResponseTypes.ResponseType> FetchPipelinesForChildUser(Guid userId, Utils.Enums.RoleEnums.VisibilityLevel visibility, string userTeamId)
        {
            var response = new Utils.ResponseTypes.ResponseType();

            // The same userTeamId string is parsed a second time below. Here an unparsable value
            // yields Guid.Empty, which skips the extra filter.
            Guid existingPipelineId = Guid.TryParse(userTeamId, out var parsedId) ? parsedId : Guid.Empty;

            List<Guid> userTeamIds = [];

            if (visibility == Utils.Enums.RoleEnums.VisibilityLevel.Team)
            {
                userTeamIds = await _dbContext.UserTeams
                    .Where(x => x.UserId == userId)
                    .Select(x => x.TeamId)
                    .ToListAsync();
            }
            else
            {
                // Outside Team visibility, the user's own id is the only entry, so the Contains
                // checks below match pipelines assigned directly to that user.
                userTeamIds.Add(userId);
            }

            var query = _dbContext.Pipelines.AsQueryable();

            if (existingPipelineId != Guid.Empty)
            {
                query = query.Where(x => x.PipelineTeams.Any(t => t.TeamId == existingPipelineId) || x.PipelineUsers.Any(u => u.UserId == existingPipelineId));
            }

            // Compares the enum's name as text, so a Created level limits the search to pipelines
            // the user owns and ignores assignments.
            if (visibility.ToString() == "Created")
            {
                query = query.Where(x => x.UserId == userId);
            }
            else
            {
                query = query.Where(x => x.PipelineTeams.Any(t => userTeamIds.Contains(t.TeamId)) || x.PipelineUsers.Any(u => userTeamIds.Contains(u.UserId)));
            }

            // Ordering by Id makes the pick deterministic when several pipelines match. Only the
            // first one decides which tree is shown.
            var parentPipeline = await query
                .OrderBy(x => x.Id)
                .FirstOrDefaultAsync();

            if (parentPipeline is null)
            {
                response.StatusCode = 404;
                response.Message = "No pipelines found for the user.";
                return response;
            }

            // A match that is itself a child is replaced by its parent, and the parent is reloaded
            // with children and their assignments.
            Guid parentId = parentPipeline.ParentId == null ? parentPipeline.Id : parentPipeline.ParentId.Value;
            parentPipeline = await _dbContext.Pipelines
                .Where(x => x.Id == parentId)
                .AsNoTracking()
                .Include(p => p.Children)
                    .ThenInclude(p => p.PipelineUsers)
                .Include(p => p.Children)
                    .ThenInclude(p => p.PipelineTeams)
                .Include(p => p.PipelineUsers)
                .Include(p => p.PipelineTeams)
                .OrderBy(x => x.Name)
                .FirstOrDefaultAsync();



            Guid? userteamGuid = null;
            if (!string.IsNullOrEmpty(userTeamId) && Guid.TryParse(userTeamId, out Guid parsedGuid))
            {
                userteamGuid = parsedGuid;
            }

            // If the reload finds nothing, the fallback keeps the resolved id, uses the name
            // "Pipelines" and leaves Children null. Children are filtered by the optional
            // team/user id in the same way as the parent path.
            var result = new
            {
                Id = parentPipeline is null ? parentId : parentPipeline.Id,
                Name = parentPipeline is null ? "Pipelines" : parentPipeline.Name,

                Children = parentPipeline?.Children
                    .Where(c => userteamGuid == null ||
                    c.PipelineTeams.Any(pt => pt.TeamId == userteamGuid) ||
                    c.PipelineUsers.Any(pu => pu.UserId == userteamGuid))
                    .Select(child => new
                    {
                        Id = child.Id,
                        Name = child.Name
                    })
                    .OrderBy(c => c.Name)
                    .ToList()
            };

            response.StatusCode = 200;
            response.Message = "Pipelines fetched successfully!";
            response.Data = result;

            return response;
        }

        /// <summary>
        /// Hands the raw id string straight to FetchStagesByPipeline without parsing or checks.
        /// </summary>
        public async Task<Utils.ResponseTypes.ResponseType> GetStagesByPipeline(string pipelineId)
        {
            return await FetchStagesByPipeline(pipelineId);
        }

        /// <summary>
        /// Lists the email accounts the user may pick from, based on the Accounts visibility level
        /// rather than the Dashboard one. Unlike the pipeline methods, the 500 message here is the
        /// outer exception's.
        /// </summary>
        public async Task<Utils.ResponseTypes.ResponseType> GetEmailDDLAsync()
        {
            var response = new Utils.ResponseTypes.ResponseType();
            try
            {
                // The id from the token is turned into text and parsed back into a Guid. If that
                // text is not a valid Guid, Parse throws and the catch returns 500.
                Guid authUserId = Guid.Parse(_jwtToken.ExtractUserId().ToString());
                var extractParentId = new Utils.Helper.ExtractParentId(_dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

                var visibilityLevel = new Utils.Helper.GetVisibilityLevel(_dbContext);
                Utils.Enums.RoleEnums.VisibilityLevel visibility = await visibilityLevel.GetVisibilityAsync(authUserId, "Accounts");

                List<Models.Email> emailList = [];

                // Parents and All-visibility users see their own accounts plus the parent's Shared
                // ones, loaded with labels.
                if (authUserId == parentId || visibility == Utils.Enums.RoleEnums.VisibilityLevel.All)
                {
                    var emails = await _dbContext.Emails
                    .AsNoTracking()
                    .Include(x => x.Labels)
                    .Where(x => x.UserId == authUserId ||
                        (x.UserId == parentId && x.AccessType == Utils.Enums.EmailAccessType.Shared))
                    .ToListAsync();
                    emailList = emails;
                }
                else if (visibility == Utils.Enums.RoleEnums.VisibilityLevel.Team)
                {
                    // Team visibility allows Shared accounts linked to any of the user's teams
                    // plus the user's own Personal ones. The team ids are read first so the email
                    // query can use Contains on them.
                    var userTeamIds = await _dbContext.UserTeams
                        .Where(x => x.UserId == authUserId)
                        .Select(x => x.TeamId)
                        .ToListAsync();

                    var emails = await _dbContext.Emails
                        .AsNoTracking()
                        .Include(x => x.EmailTeams)
                        .Where(x =>
                            (x.EmailTeams.Any(et => userTeamIds.Contains(et.TeamId)) && x.AccessType == Utils.Enums.EmailAccessType.Shared) ||
                            (x.UserId == authUserId && x.AccessType == Utils.Enums.EmailAccessType.Personal)
                        )
                        .ToListAsync();
                    emailList = emails;
                }
                else
                {
                    // Any other level sees only the user's own Personal accounts.
                    var emails = await _dbContext.Emails
                        .AsNoTracking()
                        .Include(x => x.EmailTeams)
                        .Where(x => x.UserId == authUserId && x.AccessType == Utils.Enums.EmailAccessType.Personal)
                        .ToListAsync();
                    emailList = emails;
                }

                // An empty result from any branch is a 404, not a 200 with an empty list.
                if(emailList.Count == 0)
                {
                    response.StatusCode = 404;
                    response.Message = "No email account found on the server!";
                    return response;
                }
                response.StatusCode = 200;
                response.Message = "Email accounts fetched successfully!";
                response.Data = emailList;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

    }
}
