/*
 * Supports pipeline analytics for won deals. GetTop5PipelinesByWonDeals turns the request into a
 * date range, and Top5PipelinesByWonDeals loads the account's top-level pipeline tree and filters
 * it by the caller's visibility. GetTop5PipelinesWonDeals then ranks leaf pipelines by the summed
 * amount of deals on their "Won" boards, with MapTop5PipelineWonDeals building each row.
 * GetPipelinesWithoutDeals separately lists leaf pipelines whose boards hold no deals. Both walk a
 * parent's Children instead of the parent whenever children exist, so they rely on Children,
 * Boards and Deals already being loaded.
 */
#region External Imports
using Microsoft.EntityFrameworkCore;
#endregion

#region Internal Imports
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics.Pipeline;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Utils.Enums.Analytics;
using obnora.DTO.Analytics;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Middlewares;
using obnora.Utils.TokenClaims;
using obnora.Utils.Enums.RoleEnums;

#endregion

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
    {
        #region Get Pipelines Without Deals
        /// <summary>
        /// Checks only the loaded Deals collections. A child with no boards, or whose boards are
        /// all empty, is listed, because All on an empty set is true. A parent with children is
        /// never listed itself, even when its own boards are empty.
        /// </summary>
        private IEnumerable<PipelineWithoutDealsDto> GetPipelinesWithoutDeals(List<Pipeline> pipelines,
        Guid? userId, List<Guid> teamIds, DateTime startDate, DateTime endDate, bool isParentUser)
        {
            var pipelinesWithoutDeals = new List<PipelineWithoutDealsDto>();

            foreach (var pipeline in pipelines)
            {
                if (pipeline.Children.Any())
                {
                    var childPipelines = pipeline.Children
                        .Where(child => child.Boards.All(board => !(board.Deals.Any())))
                        .Select(child => new PipelineWithoutDealsDto
                        {
                            Id = child.Id,
                            Name = child.Name
                        });
                    pipelinesWithoutDeals.AddRange(childPipelines);
                }
                else if (pipeline.Boards.All(board => !(board.Deals.Any())))
                {
                    pipelinesWithoutDeals.Add(new PipelineWithoutDealsDto
                    {
                        Id = pipeline.Id,
                        Name = pipeline.Name
                    });
                }
            }
            return pipelinesWithoutDeals;
        }
        #endregion

        #region Get Top 5 Pipelines By Won Deals

        /// <summary>
        /// Produces at most five rows, or a 404 when no leaf pipeline has a kept won deal.
        /// Exceptions become a 500 carrying the inner exception's message when present.
        /// </summary>
        public async Task<ResponseType> GetTop5PipelinesByWonDeals(ModuleAnalyticsFilter dto)
        {
            try
            {
                DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                // A complete custom range overrides the preset filter, and the end is pushed to
                // the last tick of its day. Top5PipelinesByWonDeals applies the same rounding
                // again, which leaves the value unchanged: the last tick of day D floors to D and
                // extends back to the same instant.
                if (dto.StartDate != null && dto.EndDate != null)
                {
                    startDate = dto.StartDate.Value.Date;
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                }

                var tasksByPipeline = await Top5PipelinesByWonDeals(startDate, endDate);

                return tasksByPipeline.Count == 0 ?
                    new ResponseType { StatusCode = 404, Message = "No data found!" } :
                    new ResponseType { StatusCode = 200, Message = "Data fetched successfully.", Data = tasksByPipeline };
            }
            catch (Exception e)
            {
                return new ResponseType { StatusCode = 500, Message = e.InnerException?.Message ?? e.Message };
            }
        }

        private async Task<List<Top5PipelinesByWonDeals>> Top5PipelinesByWonDeals(
        DateTime startDate, DateTime endDate)
        {
            string userTimezone = _jwtToken.ExtractTimezone();
            // The currency claim is read once here, and only its first character appears in each
            // row's Revenue text.
            string userCurrency = _jwtToken.ExtractCurrency();

            var authUserId = _jwtToken.ExtractUserId();
            var extractParentId = new ExtractParentId(_dbContext);
            // Pipelines belong to the account's parent id. A caller whose parent id equals their
            // own id is the account owner and takes the unrestricted branch below.
            Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

            var visibility = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Module Based Analytics");

            // Dates are treated as whole local days and converted to UTC before deal filtering.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            // AsSplitQuery issues the collection includes as separate SQL queries rather than one
            // wide join across boards, deals, children and their user and team links.
            var query = _dbContext.Pipelines
                .AsNoTracking()
                .Include(p => p.PipelineTeams)
                .Include(p => p.PipelineUsers)
                .Include(p => p.Boards)
                    .ThenInclude(b => b.Deals)
                        .ThenInclude(b => b.DealUsers)
                .Include(p => p.Boards)
                    .ThenInclude(b => b.Deals)
                        .ThenInclude(b => b.DealTeams)
                .Include(p => p.Children)
                    .ThenInclude(c => c.Boards)
                        .ThenInclude(b => b.Deals)
                            .ThenInclude(b => b.DealUsers)
                .Include(p => p.Children)
                    .ThenInclude(c => c.Boards)
                        .ThenInclude(b => b.Deals)
                            .ThenInclude(b => b.DealTeams)
                .Include(p => p.Children)
                    .ThenInclude(c => c.PipelineTeams)
                .Include(p => p.Children)
                    .ThenInclude(c => c.PipelineUsers)
                .Where(p => (p.ParentId == null && p.UserId == parentId))
                .AsSplitQuery();

            List<Top5PipelinesByWonDeals> topPipelines = new();
            List<Pipeline> pipelines = await query.ToListAsync();

            // Visibility decides which filter runs and which ids narrow deals: no ids for the
            // owner or All, the caller plus their team ids for Team, and the caller alone
            // otherwise.
            if (parentId == authUserId || visibility == VisibilityLevel.All)
            {
                pipelines = FilterPipelinesForAll(pipelines, startDate, endDate);

                topPipelines = GetTop5PipelinesWonDeals(pipelines, startDate, endDate, userCurrency);
            }
            else if (visibility == VisibilityLevel.Team)
            {
                var teamIds = await _dbContext.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();

                pipelines = FilterPipelinesForTeam(pipelines, authUserId, teamIds, startDate, endDate);

                topPipelines = GetTop5PipelinesWonDeals(pipelines, startDate, endDate, userCurrency, authUserId, teamIds);
            }
            else
            {
                pipelines = FilterPipelinesForSelf(pipelines, authUserId, startDate, endDate);

                topPipelines = GetTop5PipelinesWonDeals(pipelines, startDate, endDate, userCurrency, authUserId);
            }

            return topPipelines;
        }

        private List<Top5PipelinesByWonDeals> GetTop5PipelinesWonDeals(
        List<Pipeline> pipelines, DateTime startDate, DateTime endDate, string userCurrency,
        Guid? authUserId = null, List<Guid>? teamIds = null)
        {
            // Parents with children contribute one row per child, and childless parents contribute
            // themselves. Rows with no kept deals are dropped before sorting by TotalAmount, so a
            // pipeline whose won deals have no amounts can still appear with a total of 0.
            return [.. pipelines.SelectMany(pipeline =>
            {
                return pipeline.Children.Any()
                        ? pipeline.Children.Select(child => MapTop5PipelineWonDeals(child, startDate, endDate, userCurrency, authUserId, teamIds))
                        : [MapTop5PipelineWonDeals(pipeline, startDate, endDate, userCurrency, authUserId, teamIds)];
            })
            .Where(p => p.DealsCount > 0)
            .OrderByDescending(p => p.TotalAmount)
            .Take(5)];
        }

        private Top5PipelinesByWonDeals MapTop5PipelineWonDeals(Pipeline pipeline,
        DateTime startDate, DateTime endDate, string userCurrency,
        Guid? authUserId = null, List<Guid>? teamIds = null)
        {
            // Board names must equal "Won" exactly, including case.
            var wonBoards = pipeline.Boards.Where(b => b.Name == "Won").ToList();
            var filteredDeals = GetFilteredDeals(wonBoards, startDate, endDate, teamIds, authUserId);
            var totalAmount = filteredDeals.Sum(d => d.Amount ?? 0);

            return new Top5PipelinesByWonDeals
            {
                Id = pipeline.Id,
                Name = pipeline.Name,
                DealsCount = filteredDeals.Count,
                Revenue = $"{userCurrency[0]} {totalAmount}",
                TotalAmount = totalAmount
            };
        }
        #endregion
    }
}
