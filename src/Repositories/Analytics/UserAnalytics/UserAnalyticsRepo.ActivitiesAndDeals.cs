/*
 * Answers user-analytics requests about activities and deals for a chosen user or team within a
 * date range, limited to records owned by the account's parent id. Every public method repeats the
 * same preamble: read the timezone and user id from the token, resolve the parent id and the "User
 * Based Analytics" visibility, then build a UTC range from a preset filter or a complete custom
 * range. The activity methods return open or closed activities. GetDealsByStages returns per-board
 * deal counts of a top-level pipeline, GetDealsWorking tallies deals by board outcome, and
 * GetEngagedPipelines lists pipelines linked to the id. Each method turns any exception into a 500
 * response.
 */
using System.ComponentModel.DataAnnotations;
using obnora.Configurations;
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Analytics.UserAnalytics;

public partial class UserAnalyticsRepo : IUserAnalyticsRepo
{
    /// <summary>
    /// Injected services held for the repository's lifetime; the aliases below read these same
    /// fields.
    /// </summary>
    private readonly DatabaseContext _dbContext;
    private readonly IJwtToken _jwtToken;
    private readonly ITimezoneHelper _timezoneHelper;
    private readonly IAnalyticsSharedRepo _analyticsSharedRepo;
    // The pieces of this class name the same services under other names.
    private DatabaseContext _context => _dbContext;
    private IJwtToken _token => _jwtToken;
    private ITimezoneHelper _timeZoneConverter => _timezoneHelper;
    private ITimezoneHelper _timeZoneHelper => _timezoneHelper;
    private ITimezoneHelper _converTimeZone => _timezoneHelper;
    private ITimezoneHelper _converter => _timezoneHelper;
    private IAnalyticsSharedRepo _sharedRepo => _analyticsSharedRepo;
    private IAnalyticsSharedRepo _analyticsSharedService => _analyticsSharedRepo;
    private IAnalyticsSharedRepo _analyticsShared => _analyticsSharedRepo;

    /// <summary>
    /// The parameters share the fields' names, so this. is required to assign the fields rather
    /// than the parameters themselves.
    /// </summary>
    public UserAnalyticsRepo(DatabaseContext _dbContext, IJwtToken _jwtToken,
        ITimezoneHelper _timezoneHelper,IAnalyticsSharedRepo _analyticsSharedRepo)
    {
        this._dbContext = _dbContext;
        this._jwtToken = _jwtToken;
        this._timezoneHelper = _timezoneHelper;
        this._analyticsSharedRepo = _analyticsSharedRepo;
    }

    /// <summary>
    /// Returns open activities owned by the parent id that were created or updated in range and
    /// that do not list the parent id among their assigned users, newest first.
    /// </summary>
    public async Task<ResponseType> GetActivitiesWithoutStatus(UserAnalyticsFilter dto)
    {
        try
        {
            var userTimezone = _jwtToken.ExtractTimezone();
            var authUserId = _jwtToken.ExtractUserId();
            // Records are owned by the account's parent id, so each query in this class filters on
            // it rather than on the caller's id.
            var helper = new ExtractParentId(_dbContext);
            var parentId = await helper.GetParentIdAsync(authUserId);

            var visibilityLevel = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "User Based Analytics");
            var visibility = visibilityLevel;

            // Both bounds stay at DateTime.MinValue when the request carries neither a preset
            // filter nor a complete custom range.
            DateTime? startDate = DateTime.MinValue;
            DateTime? endDate = DateTime.MinValue;

            if (dto.FilterBy.HasValue)
            {
                (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);
                // Preset dates become whole local days: start at local midnight and end at the
                // last tick of the end day, each converted to UTC with the caller's timezone.
                startDate = _timezoneHelper.ConvertToUtc(startDate.Value.Date, userTimezone);
                endDate = _timezoneHelper.ConvertToUtc(endDate.Value.Date.AddDays(1).AddTicks(-1), userTimezone);
            }

            if (dto.StartDate != null)
            {
                if (dto.EndDate != null)
                {
                    var timeNow = DateTime.Now;
                    // A custom range applies only when both ends are present, and it then replaces
                    // any preset. new DateTime(year, month, day) drops the time, so a start of day
                    // D at 15:30 becomes day D at 00:00 before the UTC conversion.
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    startDate = _timezoneHelper.ConvertToUtc(startDate.Value, userTimezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate.Value, userTimezone);
                }
            }

            // Open means a status exists and its type is not Closed. An activity qualifies if
            // either its creation or its last update falls inside the inclusive range.
            var activitiesQuery = _dbContext.Activities
                .Include(a => a.ActivityStatus)
                .Include(a => a.ActivityUsers)
                .Where(a => a.UserId == parentId &&
                            a.ActivityStatus != null && a.ActivityStatus.StatusType != ActivityStatusType.Closed &&
                            ((a.CreatedAt >= startDate.Value && a.CreatedAt <= endDate.Value) ||
                            (a.UpdatedAt >= startDate.Value && a.UpdatedAt <= endDate.Value)) 
                            && !a.ActivityUsers.Any(au => au.UserId == parentId))
                .OrderByDescending(a => a.CreatedAt);

            var activities = await activitiesQuery.ToListAsync();
            // An empty result is reported as a 404 rather than as an empty list.
            if (activities.Count <= 0) return new ResponseType
            {
                StatusCode = 404,
                Message = "No activities found",
            };

            // Select is deferred, so the local-time conversions run when Data is enumerated, for
            // example during serialization, not at this point.
            var data = activities.Select(a =>
            {
                var formattedCreatedAt = _timezoneHelper.ConvertToLocalTime(a.CreatedAt, userTimezone);
                var formattedScheduledFor = _timezoneHelper.ConvertToLocalTime(a.Date, userTimezone);
                var formattedUpdatedAt = _timezoneHelper.ConvertToLocalTime(a.UpdatedAt, userTimezone);

                return new
                {
                    a.Id,
                    a.Name,
                    a.Date,
                    FormattedCreatedAt = formattedCreatedAt,
                    FormattedScheduledFor = formattedScheduledFor,
                    FormattedUpdatedAt = formattedUpdatedAt
                };
            });

            return new ResponseType
            {
                StatusCode = 200,
                Message = "Activities fetched successfully.",
                Data = data
            };
        }
        catch (Exception e)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = e.InnerException?.Message ?? e.Message
            };
        }
    }

    /// <summary>
    /// Returns open activities owned by the parent id and dated in range that have userTeamId among
    /// their assigned users. Without a userTeamId it answers 400.
    /// </summary>
    public async Task<ResponseType> GetRecentActiveActivities(UserAnalyticsFilter dto)
    {
        try
        {
            var userTimezone = _jwtToken.ExtractTimezone();
            var authUserId = _jwtToken.ExtractUserId();
            var helper = new ExtractParentId(_dbContext);
            var parentId = await helper.GetParentIdAsync(authUserId);

            var visibilityLevel = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "User Based Analytics");
            var visibility = visibilityLevel;

            DateTime? startDate = DateTime.MinValue;
            DateTime? endDate = DateTime.MinValue;

            if (dto.FilterBy.HasValue)
            {
                (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                startDate = _timezoneHelper.ConvertToUtc(startDate.Value.Date, userTimezone);
                endDate = _timezoneHelper.ConvertToUtc(endDate.Value.Date.AddDays(1).AddTicks(-1), userTimezone);
            }

            if (dto.StartDate != null)
            {
                if (dto.EndDate != null)
                {
                    var timeNow = DateTime.Now;
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    startDate = _timezoneHelper.ConvertToUtc(startDate.Value, userTimezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate.Value, userTimezone);
                }
            }

            // userTeamId is parsed with Guid.Parse inside the query, so a value that is not a GUID
            // throws and ends in the 500 response.
            if (!string.IsNullOrEmpty(dto.userTeamId))
            {
                // Unlike GetActivitiesWithoutStatus, the given id must appear among the activity's
                // assigned users, instead of the parent id having to be absent.
                var activitiesQuery = _dbContext.Activities
                    .Include(a => a.ActivityStatus)
                    .Include(a => a.ActivityUsers)
                    .Where(a => a.UserId == parentId &&
                        a.ActivityStatus != null && a.ActivityStatus.StatusType != ActivityStatusType.Closed &&
                        ((a.CreatedAt >= startDate.Value && a.CreatedAt <= endDate.Value) ||
                            (a.UpdatedAt >= startDate.Value && a.UpdatedAt <= endDate.Value)) &&
                            a.ActivityUsers.Any(au => au.UserId == Guid.Parse(dto.userTeamId)))
                    .OrderByDescending(a => a.CreatedAt);

                var activities = await activitiesQuery.ToListAsync();
                if (activities.Count <= 0) return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No activities found",
                };

                // Only id, name and local creation time are returned, newest first as the query
                // ordered them.
                var data = activities.Select(a =>
                {
                    var formattedCreatedAt = _timezoneHelper.ConvertToLocalTime(a.CreatedAt, userTimezone);

                    return new
                    {
                        a.Id,
                        a.Name,
                        FormattedCreatedAt = formattedCreatedAt
                    };
                });

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Activities fetched successfully.",
                    Data = data
                };
            }

            return new ResponseType
            {
                StatusCode = 400,
                Message = "Either user or team must be selected.",
            };
        }
        catch (Exception e)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = e.InnerException?.Message ?? e.Message
            };
        }
    }
    /// <summary>
    /// Works like GetRecentActiveActivities, except that only activities whose status type is
    /// Closed are kept.
    /// </summary>
    public async Task<ResponseType> GetRecentCompletedActivities(UserAnalyticsFilter dto)
    {
        try
        {
            var userTimezone = _jwtToken.ExtractTimezone();
            var authUserId = _jwtToken.ExtractUserId();
            var helper = new ExtractParentId(_dbContext);
            var parentId = await helper.GetParentIdAsync(authUserId);

            var visibilityLevel = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "User Based Analytics");
            var visibility = visibilityLevel;

            DateTime? startDate = DateTime.MinValue;
            DateTime? endDate = DateTime.MinValue;

            if (dto.FilterBy.HasValue)
            {
                (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                startDate = _timezoneHelper.ConvertToUtc(startDate.Value.Date, userTimezone);
                endDate = _timezoneHelper.ConvertToUtc(endDate.Value.Date.AddDays(1).AddTicks(-1), userTimezone);
            }

            if (dto.StartDate != null)
            {
                if (dto.EndDate != null)
                {
                    var timeNow = DateTime.Now;
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    startDate = _timezoneHelper.ConvertToUtc(startDate.Value, userTimezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate.Value, userTimezone);
                }
            }

            if (!string.IsNullOrEmpty(dto.userTeamId))
            {
                // ActivityStatus must exist before its StatusType is compared, so activities
                // without a status never match.
                var activitiesQuery = _dbContext.Activities
                    .Include(a => a.ActivityStatus)
                    .Include(a => a.ActivityUsers)
                    .Where(a => a.UserId == parentId && a.ActivityStatus != null &&
                            a.ActivityStatus.StatusType == ActivityStatusType.Closed &&
                            ((a.CreatedAt >= startDate.Value && a.CreatedAt <= endDate.Value) ||
                            (a.UpdatedAt >= startDate.Value && a.UpdatedAt <= endDate.Value)) &&
                            a.ActivityUsers.Any(au => au.UserId == Guid.Parse(dto.userTeamId)))
                    .OrderByDescending(a => a.CreatedAt);

                var activities = await activitiesQuery.ToListAsync();
                if (activities.Count <= 0) return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No activities found",
                };
                var data = activities.Select(a =>
                {
                    var formattedCreatedAt = _timezoneHelper.ConvertToLocalTime(a.CreatedAt, userTimezone);

                    return new
                    {
                        a.Id,
                        a.Name,
                        FormattedCreatedAt = formattedCreatedAt
                    };
                });

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Activities fetched successfully.",
                    Data = data
                };
            }

            return new ResponseType
            {
                StatusCode = 400,
                Message = "Either user or team must be selected.",
            };
        }
        catch (Exception e)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = e.InnerException?.Message ?? e.Message
            };
        }
    }
    /// <summary>
    /// Builds a stage breakdown for top-level pipelines linked to userTeamId: the pipeline's total
    /// of matching deals plus one count per board. A deal matches if it was created or updated in
    /// range and lists the id among its deal users or deal teams.
    /// </summary>
    public async Task<ResponseType> GetDealsByStages(UserAnalyticsFilter dto)
    {
        try
        {
            var userTimezone = _jwtToken.ExtractTimezone();

            var authUserId = _jwtToken.ExtractUserId();
            var helper = new ExtractParentId(_dbContext);

            var parentId = await helper.GetParentIdAsync(authUserId);

            var visibilityLevel = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "User Based Analytics");
            var visibility = visibilityLevel;

            DateTime? startDate = DateTime.MinValue;
            DateTime? endDate = DateTime.MinValue;

            if (dto.FilterBy.HasValue)
            {
                (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);

                startDate = _timezoneHelper.ConvertToUtc(startDate.Value.Date, userTimezone);

                endDate = _timezoneHelper.ConvertToUtc(endDate.Value.Date.AddDays(1).AddTicks(-1), userTimezone);
            }

            if (dto.StartDate != null)
            {
                if (dto.EndDate != null)
                {
                    var timeNow = DateTime.Now;

                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);

                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1); // Include entire EndDate

                    startDate = _timezoneHelper.ConvertToUtc(startDate.Value, userTimezone);

                    endDate = _timezoneHelper.ConvertToUtc(endDate.Value, userTimezone);

                }
            }

            IQueryable<Pipeline> baseQuery;
            if (!string.IsNullOrEmpty(dto.userTeamId))
            {
                // The id is matched both as a user and as a team, so one value serves either
                // selection. A pipeline qualifies when it, or any deal on its boards, was created
                // or updated in range.
                baseQuery = _dbContext.Pipelines
                    .Include(p => p.Boards)
                    .ThenInclude(b => b.Deals)
                    .Where(p => p.UserId == parentId &&
                        (p.CreatedAt >= startDate.Value && p.CreatedAt <= endDate.Value ||
                         p.UpdatedAt >= startDate.Value && p.UpdatedAt <= endDate.Value ||
                         p.Boards.Any(b => b.Deals.Any(d => d.CreatedAt >= startDate.Value && d.CreatedAt <= endDate.Value ||
                         d.UpdatedAt >= startDate.Value && d.UpdatedAt <= endDate.Value))) &&
                        (p.PipelineUsers.Any(pu => pu.UserId == Guid.Parse(dto.userTeamId)) ||
                         p.PipelineTeams.Any(pt => pt.TeamId == Guid.Parse(dto.userTeamId))));

            }
            else
            {
                return new ResponseType
                {
                    StatusCode = 400,
                    Message = "Either user or team must be selected.",
                };
            }

            // hierarchy maps a pipeline id to its response, and pipelines collects the summaries
            // of entries that have no parent in hierarchy.
            var pipelines = new List<SimplifiedPipeline>();
            var hierarchy = new Dictionary<Guid, SimplifiedPipelineResponse>();


            // Only ids are fetched here. The next query keeps just top-level pipelines among them,
            // so a child that matched on its own is not returned unless its parent matched as
            // well.
            var engagedPipelineIds = await baseQuery
                .AsNoTracking()
                .Select(p => p.Id) // Select only the IDs of pipelines that are directly engaged
                .ToListAsync();

            // Children are loaded four levels deep along with their user and team links, but only
            // the first level is inspected below.
            var allPipelinesOfUser = await _dbContext.Pipelines
                .AsNoTracking()
                .Include(p => p.Children)
                .ThenInclude(p => p.Children)
                .ThenInclude(p => p.Children)
                .ThenInclude(p => p.Children)
                .Include(p => p.PipelineUsers)
                .Include(p => p.PipelineTeams)
                .Include(p => p.Children).ThenInclude(c => c.PipelineTeams).Include(p => p.Children).ThenInclude(c => c.PipelineUsers)
                .Where(p => p.UserId == parentId && p.ParentId == null && engagedPipelineIds.Contains(p.Id))
                .ToListAsync();

            // Keeps only parents with at least one child linked to the id, so a childless
            // top-level pipeline drops out here even when it matched the base query.
            var filteredPipelines = allPipelinesOfUser
                .Where(p =>
                    p.Children.Any(child =>
                        child.PipelineTeams.Any(pt => pt.TeamId == Guid.Parse(dto.userTeamId)) ||
                        child.PipelineUsers.Any(pu => pu.UserId == Guid.Parse(dto.userTeamId))
                    )
                ).ToList();

            // Each pipeline costs two extra database round trips: one CountAsync for the pipeline
            // total and one query for its boards. Both count only deals on the pipeline's own
            // boards, not on its children's boards.
            foreach (var pipeline in filteredPipelines)
            {
                var res = new SimplifiedPipelineResponse
                {
                    Pipeline = new SimplifiedPipeline
                    {
                        Id = pipeline.Id,
                        Name = pipeline.Name,
                        Count = await _dbContext.Deals
                            .AsNoTracking()
                            .CountAsync(d => d.Board.PipelineId == pipeline.Id &&
                            (d.CreatedAt >= startDate.Value && d.CreatedAt <= endDate.Value
                             || d.UpdatedAt >= startDate.Value && d.UpdatedAt <= endDate.Value) &&
                            (d.DealUsers.Any(du => du.UserId == Guid.Parse(dto.userTeamId)) || d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(dto.userTeamId))))
                    },
                    Boards = await _dbContext.Boards.AsNoTracking()
                        .Where(b => b.PipelineId == pipeline.Id)
                        .Select(dp => new SimplifiedBoard
                        {
                            Id = dp.Id,
                            Stage = dp.Name,
                            Order = dp.Index,
                            Count = dp.Deals.Count(d =>
                            (d.CreatedAt >= startDate.Value && d.CreatedAt <= endDate.Value
                             || d.UpdatedAt >= startDate.Value && d.UpdatedAt <= endDate.Value) &&
                             (d.DealUsers.Any(du => du.UserId == Guid.Parse(dto.userTeamId)) || d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(dto.userTeamId))))
                        })
                        .ToListAsync(),
                    Children = new List<SimplifiedPipelineResponse>()
                };

                hierarchy[pipeline.Id] = res;

                // Every pipeline here has a null ParentId, so each response is stored in hierarchy
                // under its own id and its summary is added to pipelines.
                if (pipeline.ParentId != null && hierarchy.ContainsKey(pipeline.ParentId.Value))
                {
                    hierarchy[pipeline.ParentId.Value].Children.Add(res);
                }
                else
                {
                    pipelines.Add(res.Pipeline);
                }
            }

            return new ResponseType
            {
                StatusCode = 200,
                Message = "Deals fetched successfully.",
                Data = hierarchy.Count > 0 ? hierarchy.First() : null
            };
        }
        catch (Exception e)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = e.InnerException?.Message ?? e.Message
            };
        }
    }

    /// <summary>
    /// Tallies deals owned by the parent id that were created or updated in range and are linked to
    /// userTeamId as a deal user or deal team, grouped by the name of the board they sit on.
    /// Without a userTeamId the list stays empty, and every count comes back 0 with status 200.
    /// </summary>
    public async Task<ResponseType> GetDealsWorking(UserAnalyticsFilter dto)
    {
        try
        {
            var userTimezone = _jwtToken.ExtractTimezone();

            var authUserId = _jwtToken.ExtractUserId();
            var helper = new ExtractParentId(_dbContext);

            var parentId = await helper.GetParentIdAsync(authUserId);

            var visibilityLevel = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "User Based Analytics");
            var visibility = visibilityLevel;

            DateTime? startDate = DateTime.MinValue;
            DateTime? endDate = DateTime.MinValue;

            if (dto.FilterBy.HasValue)
            {
                (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);

                startDate = _timezoneHelper.ConvertToUtc(startDate.Value.Date, userTimezone);

                endDate = _timezoneHelper.ConvertToUtc(endDate.Value.Date.AddDays(1).AddTicks(-1), userTimezone);
            }

            if (dto.StartDate != null)
            {
                if (dto.EndDate != null)
                {
                    var timeNow = DateTime.Now;

                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);

                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1); 

                    startDate = _timezoneHelper.ConvertToUtc(startDate.Value, userTimezone);

                    endDate = _timezoneHelper.ConvertToUtc(endDate.Value, userTimezone);

                }
            }

            var deals = new List<Deal>();
            if (!string.IsNullOrEmpty(dto.userTeamId))
            {
                // Board is included because the loop reads deal.Board.Name. DealUsers is only
                // referenced inside the filter, which is translated to SQL.
                deals = await _dbContext.Deals.Include(a => a.Board).Include(a => a.DealTeams)
                    .Where(p => p.UserId == parentId &&
                               (p.CreatedAt >= startDate.Value && p.CreatedAt <= endDate.Value ||
                               p.UpdatedAt >= startDate.Value && p.UpdatedAt <= endDate.Value) &&
                               (p.DealUsers.Any(du => du.UserId == Guid.Parse(dto.userTeamId)) || p.DealTeams.Any(dt => dt.TeamId == Guid.Parse(dto.userTeamId)))).ToListAsync();
            }

            var inActiveDealsCount = deals.Count;
            var activeDealsCount = 0;
            var wonDealsCount = 0;
            var lostDealsCount = 0;
            var isDealStageAdded = false;
            foreach (var deal in deals)
            {
                // Board names are compared case-insensitively. "won" and "loss" boards count as
                // won and lost and every other board as active, so each deal lands in exactly one
                // of the three tallies.
                if (deal.Board.Name.Equals("won", StringComparison.OrdinalIgnoreCase))
                {
                    isDealStageAdded = true;
                    wonDealsCount += 1;
                }
                if (deal.Board.Name.Equals("loss", StringComparison.OrdinalIgnoreCase))
                {
                    isDealStageAdded = true;
                    lostDealsCount += 1;
                }
                if (!deal.Board.Name.Equals("won", StringComparison.OrdinalIgnoreCase) && !deal.Board.Name.Equals("loss", StringComparison.OrdinalIgnoreCase)) activeDealsCount += 1;
            }

            // The inactive figure starts from the total and subtracts all three tallies when any
            // deal sat on a won or loss board, and only the active tally otherwise.
            inActiveDealsCount = inActiveDealsCount - (isDealStageAdded ? (activeDealsCount + wonDealsCount + lostDealsCount) : activeDealsCount);

            var totalDealCount = deals?.Count ?? 0;

            double allDealsPercentage = 0;
            // The percentage is active deals over all deals, rounded to two places: 3 active of 8
            // gives 37.5 and 1 of 3 gives 33.33, while with no deals it stays 0. The interpolated
            // string uses the current culture's number format.
            if (totalDealCount > 0)
            {
                allDealsPercentage = Math.Round(((double)activeDealsCount / totalDealCount) * 100.0, 2);
            }

            return new ResponseType
            {
                StatusCode = 200,
                Message = "Deals fetched successfully.",
                Data = new
                {
                    InActiveDeals = inActiveDealsCount,
                    ActiveDeals = activeDealsCount,
                    WonDeals = wonDealsCount,
                    LostDeals = lostDealsCount,
                    AllPercentage = $"{allDealsPercentage}%",
                }
            };
        }
        catch (Exception e)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = e.InnerException?.Message ?? e.Message
            };
        }
    }

    /// <summary>
    /// Lists pipelines linked to userTeamId ordered by name. It answers 404 when none match and 400
    /// when no id is given.
    /// </summary>
    public async Task<ResponseType> GetEngagedPipelines(UserAnalyticsFilter dto)
    {
        try
        {
            var userTimezone = _jwtToken.ExtractTimezone();

            var authUserId = _jwtToken.ExtractUserId();
            var helper = new ExtractParentId(_dbContext);

            var parentId = await helper.GetParentIdAsync(authUserId);

            var visibilityLevel = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "User Based Analytics");
            var visibility = visibilityLevel;

            DateTime? startDate = DateTime.MinValue;
            DateTime? endDate = DateTime.MinValue;

            if (dto.FilterBy.HasValue)
            {
                (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);

                startDate = _timezoneHelper.ConvertToUtc(startDate.Value.Date, userTimezone);

                endDate = _timezoneHelper.ConvertToUtc(endDate.Value.Date.AddDays(1).AddTicks(-1), userTimezone);
            }

            if (dto.StartDate != null)
            {
                if (dto.EndDate != null)
                {
                    var timeNow = DateTime.Now;

                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);

                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    startDate = _timezoneHelper.ConvertToUtc(startDate.Value, userTimezone);

                    endDate = _timezoneHelper.ConvertToUtc(endDate.Value, userTimezone);
                }
            }
            if (!string.IsNullOrEmpty(dto.userTeamId))
            {
                // Top-level pipelines qualify as in GetDealsByStages: owned by the parent id,
                // active in range through their own dates or any deal, and linked to the id as a
                // user or team. Boards appear only inside the filter, so they are not included.
                var pipelines = await _dbContext.Pipelines
                    .AsNoTracking()
                    .Include(p => p.Children).ThenInclude(c => c.PipelineTeams)
                    .Include(p => p.Children).ThenInclude(c => c.PipelineUsers)
                    .Include(p => p.PipelineUsers)
                    .Include(p => p.PipelineTeams)
                    .Where(p => p.UserId == parentId && p.ParentId == null &&
                        (p.CreatedAt >= startDate.Value && p.CreatedAt <= endDate.Value ||
                         p.UpdatedAt >= startDate.Value && p.UpdatedAt <= endDate.Value ||
                         p.Boards.Any(b => b.Deals.Any(d => d.CreatedAt >= startDate.Value && d.CreatedAt <= endDate.Value ||
                         d.UpdatedAt >= startDate.Value && d.UpdatedAt <= endDate.Value))) &&
                        (p.PipelineUsers.Any(pu => pu.UserId == Guid.Parse(dto.userTeamId)) ||
                         p.PipelineTeams.Any(pt => pt.TeamId == Guid.Parse(dto.userTeamId))))
                    .OrderBy(p => p.Name)
                    .ToListAsync();

                // The 404 is decided before flattening, so if no parent's children pass the id
                // check, the list can still come back empty with a 200.
                if (!pipelines.Any()) return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No pipelines found",
                };

                var data = pipelines
                    .SelectMany(pipeline =>
                    {
                        // A childless pipeline is listed itself, while a parent is replaced by
                        // those of its children linked to the id. Both branches build anonymous
                        // objects with the same Id and Name members, which the compiler treats as
                        // one type, so SelectMany can merge them.
                        if (!pipeline.Children.Any())
                        {
                            IEnumerable<dynamic> single = new[] { new { pipeline.Id, pipeline.Name } };
                            return new[] { new { pipeline.Id, pipeline.Name } }.AsEnumerable();
                        }

                        return pipeline.Children
                            .Where(child =>
                                child.PipelineTeams.Any(pt => pt.TeamId == Guid.Parse(dto.userTeamId)) ||
                                child.PipelineUsers.Any(pu => pu.UserId == Guid.Parse(dto.userTeamId)))
                            .Select(child => new { child.Id, child.Name });
                    })
                    .OrderBy(p => p.Name)
                    .ToList();

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Pipelines fetched successfully.",
                    Data = data
                };
            }

            return new ResponseType
            {
                StatusCode = 400,
                Message = "Either user or team must be selected.",
            };
        }
        catch (Exception e)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = e.InnerException?.Message ?? e.Message
            };
        }
    }
}
