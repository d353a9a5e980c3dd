/*
 * Lists the account's pipelines for the pipelines-without-deals view and supplies a helper that
 * counts filtered deals per pipeline and child. GetPipelinesWithoutDeal settles a date window, and
 * PipelinesWithoutDeals converts it to UTC. PipelinesWithoutDeals then loads the account owner's
 * top-level pipelines with boards, deals, children and their team and user links, and filters them
 * by the caller's visibility. The filtered list and the scope values go to
 * GetPipelinesWithoutDeals, which builds the returned DTOs. ProcessDealPipelineData produces
 * per-pipeline deal totals, with children sorted by count and then by name.
 */
using System.Linq.Expressions;
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.DTO.Analytics.ModuleAnalytics.Pipeline;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{

    public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
    {
        /// <summary>
        /// A pipeline with children is totalled from its children's boards only, so the parent's
        /// own boards do not count; without children its own boards are used. For example, children
        /// with 3 and 5 matching deals give TotalDeals 8 whatever the parent's boards hold. Both
        /// levels sort by count in descending order, with ties broken by name.
        /// </summary>
        private List<PipelineWithDealCountDto> ProcessDealPipelineData(List<Pipeline> pipelines, DateTime startDate, DateTime endDate, List<Guid>? userTeamIds, Guid? authUserId)
        {
            return pipelines.Select(p =>
                {
                    return new PipelineWithDealCountDto
                    {
                        Id = p.Id,
                        Name = p.Name,
                        TotalDeals =
        p.Children.Any()
            ? p.Children.Sum(c => c.Boards.Sum(b => CountFilteredDeals(b.Deals, startDate, endDate, userTeamIds, authUserId)))
            : p.Boards.Sum(b => CountFilteredDeals(b.Deals, startDate, endDate, userTeamIds, authUserId)),

                        ChildPipelines = p.Children
    .Select(c => new ChildPipelineWithDealsCountDto
    {
        Id = c.Id,
        Name = c.Name,
        DealsCount = c.Boards.Sum(b => CountFilteredDeals(b.Deals, startDate, endDate, userTeamIds, authUserId))
    })
    .OrderByDescending(a => a.DealsCount)
    .ThenBy(d => d.Name) // secondary alphabetical sort
    .ToList()

                    };
                })
                .OrderByDescending(p => p.TotalDeals)
                .ThenBy(p => p.Name)
                .ToList();

        }

        public async Task<ResponseType> GetPipelinesWithoutDeal(ModuleAnalyticsFilter dto)
        {
            try
            {
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;

                // Only the current window of the preset is kept; the previous-period values are
                // discarded.
                if (dto.FilterBy.HasValue)
                {
                    (startDate, endDate, var _, var _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                // An explicit range overrides the preset only when both ends are given.
                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    startDate = dto.StartDate.Value.Date;
                    // The end becomes the last tick of its day so that the whole day is included.
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                }

                // The answer is 200 even when the list is empty.
                var pipelines = await PipelinesWithoutDeals(startDate, endDate);
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Data fetched successfully.",
                    Data = pipelines
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }


        /// <summary>
        /// Resolves the caller, the account owner and the caller's module-analytics visibility,
        /// then runs one of three scope branches over the same query.
        /// </summary>
        private async Task<List<PipelineWithoutDealsDto>> PipelinesWithoutDeals(DateTime startDate, DateTime endDate)
        {
            string userTimezone = _jwtToken.ExtractTimezone();
            var authUserId = _jwtToken.ExtractUserId();
            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(authUserId);
            var visibility = new GetVisibilityLevel(_dbContext);
            var cat = await visibility.GetVisibilityAsync(authUserId, "Module Based Analytics");

            // The window is taken as calendar days in the user's timezone and converted to UTC.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            // The query is only built here and each branch executes it with ToListAsync;
            // AsSplitQuery loads each included collection with its own SQL statement.
            var query = _dbContext.Pipelines
                .AsNoTracking()
                .Include(p => p.PipelineTeams)
                .Include(p => p.PipelineUsers)
                .Include(p => p.Boards)
                    .ThenInclude(b => b.Deals)
                        .ThenInclude(d => d.DealUsers) //FOR TEAM AND SELF
                .Include(p => p.Boards)
                    .ThenInclude(b => b.Deals)
                        .ThenInclude(d => d.DealTeams) //FOR TEAM ONLY
                .Include(p => p.Children)
                    .ThenInclude(c => c.Boards)
                        .ThenInclude(c => c.Deals)
                            .ThenInclude(d => d.DealUsers) //FOR TEAM AND SELF
                .Include(p => p.Children)
                    .ThenInclude(c => c.Boards)
                        .ThenInclude(c => c.Deals)
                            .ThenInclude(d => d.DealTeams) //FOR TEAM ONLY
                .Include(p => p.Children)
                    .ThenInclude(c => c.PipelineTeams) //FOR TEAM ONLY
                .Include(p => p.Children)
                    .ThenInclude(c => c.PipelineUsers) //FOR SELF AND TEAM
                .Where(p => p.ParentId == null && p.UserId == parentId)
                .AsSplitQuery();

            // Owner status both picks the branch and is passed on to GetPipelinesWithoutDeals.
            var isParentUser = parentId == authUserId;
            var pipelines = new List<PipelineWithoutDealsDto>();
            // Parent User or Visibility = ALL Scenario
            if (isParentUser || cat == VisibilityLevel.All)
            {
                var queryResult = await query.ToListAsync();
                queryResult = FilterPipelinesForAll(queryResult, startDate, endDate);
                // Null user and team values mean that no per-user or per-team scope is passed.
                pipelines = GetPipelinesWithoutDeals(queryResult, null, null, startDate, endDate, isParentUser).ToList();
            }
            // Visibility = TEAM
            else if (cat == VisibilityLevel.Team)
            {
                // The caller's team ids are used both to filter the pipelines and as the deal
                // scope handed on.
                var userTeamIds = await _dbContext.UserTeams.Where(ut => ut.UserId == authUserId).Select(ut => ut.TeamId).ToListAsync();
                var queryResult = await query.ToListAsync();
                queryResult = FilterPipelinesForTeam(queryResult, authUserId, userTeamIds, startDate, endDate);
                pipelines = GetPipelinesWithoutDeals(queryResult, authUserId, userTeamIds, startDate, endDate, isParentUser).ToList();
            }
            // Visibility = SELF
            else
            {
                var queryResult = await query.ToListAsync();
                queryResult = FilterPipelinesForSelf(queryResult, authUserId, startDate, endDate);
                // Self scope passes the caller's id with no team list.
                pipelines = GetPipelinesWithoutDeals(queryResult, authUserId, null, startDate, endDate, isParentUser).ToList();
            }

            return pipelines;
        }


    }
}
