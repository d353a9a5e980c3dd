/*
 * Computes the won-revenue chart for the top five pipelines and a growth figure against the
 * previous period. GetPipelineValues settles the current window from a preset or an explicit
 * range, derives the matching previous window, and calls PipelinesValue once for each.
 * PipelinesValue converts the window to UTC and loads every top-level pipeline of the account
 * owner with boards, deals and children. It optionally narrows the list to one requested pipeline,
 * filters it by visibility (All, Team or Self) and ranks it with TopPipelinesValue. The two totals
 * feed the shared percentage helper, and the current total is formatted with the user's currency.
 */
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
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
    {
        public async Task<ResponseType> GetPipelineValues(ModuleAnalyticsFilter dto)
        {
            try
            {
                // Only the first character of the currency claim is used when the total is
                // formatted below.
                string userCurrency = _jwtToken.ExtractCurrency();

                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;
                DateTime previousStartDate = DateTime.MinValue;
                DateTime previousEndDate = DateTime.MinValue;
                // A preset fills both the current and the previous window.
                if (dto.FilterBy != null)
                {
                    (startDate, endDate, previousStartDate, previousEndDate) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);
                }
                // An explicit range replaces the preset, and its previous window is recomputed
                // from the new range so that both periods stay aligned.
                if (dto.StartDate != null && dto.EndDate != null)
                {
                    DateTime now = DateTime.Now;
                    startDate = dto.StartDate.Value.Date;
                    // The end is moved to the last tick of its day so that the whole end day
                    // counts.
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    (previousStartDate, previousEndDate) = _analyticsSharedRepo.GetPreviousPeriod(startDate, endDate);
                }
                // Each call reads the token, visibility and database on its own, so the full
                // pipeline load runs twice per request.
                var (pipelineNames, revenue, totalAmount) = await PipelinesValue(startDate, endDate, dto.pipelineValueId);
                var (previousPipelineNames, previousRevenue, previousTotalAmount) = await PipelinesValue(previousStartDate, previousEndDate, dto.pipelineValueId);

                // Totals are truncated to int before comparison, so 1234.99 against 1000.5 is
                // compared as 1234 against 1000.
                var growth = _analyticsSharedRepo.CalculateProgressPercentage((int)totalAmount, (int)previousTotalAmount);

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = new
                    {
                        PipelinesNames = pipelineNames,
                        Reveue = revenue,
                        TotalAmount = $"{userCurrency[0]}{totalAmount:N2}",
                        Progress = growth,
                    }
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }
        /// <summary>
        /// Returns the names, the revenues and their sum for at most five pipelines, in descending
        /// revenue order.
        /// </summary>
        private async Task<(List<string> PipelineNames, List<double> Revenue, double TotalAmount)> PipelinesValue(DateTime startDate, DateTime endDate, string pipelineId)
        {

            string userTimezone = _jwtToken.ExtractTimezone();
            Guid authUserId = _jwtToken.ExtractUserId();
            ExtractParentId extractParentId = new ExtractParentId(_dbContext);
            Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

            var visibilityHelper = new GetVisibilityLevel(_dbContext);
            VisibilityLevel visibility = await visibilityHelper.GetVisibilityAsync(authUserId, "Module Based Analytics");

            // Calendar days in the user's timezone are converted to UTC, and the end is pushed to
            // its last tick.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);
            // Loads only top-level pipelines of the account owner, eagerly including team and user
            // links, boards with deals and their user and team links, and the same for each child.
            // AsSplitQuery sends a separate SQL statement for each included collection instead of
            // one wide join.
            var cat = _dbContext.Pipelines
                            .AsNoTracking()
                            .Include(p => p.PipelineTeams)
                                .ThenInclude(p => p.Team)
                            .Include(p => p.PipelineUsers)
                                .ThenInclude(p => p.User)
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
                                .ThenInclude(p => p.PipelineTeams)
                                    .ThenInclude(p => p.Team)
                            .Include(p => p.Children)
                                .ThenInclude(p => p.PipelineUsers)
                                    .ThenInclude(p => p.User)
                            .Where(p => p.ParentId == null && p.UserId == parentId)
                            .AsSplitQuery();

            var pipelines = await cat.ToListAsync();

            List<PipelineValueDto> topPipelines = new List<PipelineValueDto>();
            // With an id, the list is narrowed to that top-level pipeline or else to the matching
            // child; an id that matches neither leaves every pipeline in place, and a malformed id
            // throws from Guid.Parse.
            if (!string.IsNullOrEmpty(pipelineId))
            {
                var parsedPipelineId = Guid.Parse(pipelineId);
                var pipeline = pipelines.Where(p => p.Id == parsedPipelineId).FirstOrDefault();
                if (pipeline != null)
                {
                    pipelines = new List<Pipeline> { pipeline };
                }
                else
                {
                    var childPipeline = pipelines.SelectMany(p => p.Children).Where(c => c.Id == parsedPipelineId).FirstOrDefault();
                    if (childPipeline != null)
                    {
                        pipelines = new List<Pipeline> { childPipeline };
                    }
                }
            }

            // FilterPipelinesForAll runs only when no pipeline id was given, so a requested
            // pipeline is ranked as loaded.
            if (parentId == authUserId || visibility == RoleEnums.VisibilityLevel.All)
            {
                if (string.IsNullOrEmpty(pipelineId))
                {
                    pipelines = FilterPipelinesForAll(pipelines, startDate, endDate);
                }
                topPipelines = TopPipelinesValue(pipelines, startDate, endDate);
            }
            else if (visibility == RoleEnums.VisibilityLevel.Team)
            {
                // Team visibility scopes by every team the caller belongs to together with the
                // caller's id.
                var teamIds = await _dbContext.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();
                pipelines = FilterPipelinesForTeam(pipelines, authUserId, teamIds, startDate, endDate);

                topPipelines = TopPipelinesValue(pipelines, startDate, endDate, authUserId, teamIds);
            }
            else
            {
                // Any visibility other than All or Team is handled as Self and scoped by the
                // caller's id alone.
                pipelines = FilterPipelinesForSelf(pipelines, authUserId, startDate, endDate);
                topPipelines = TopPipelinesValue(pipelines, startDate, endDate, authUserId);
            }

            var pipelineNames = topPipelines.Select(x => x.Name).ToList();
            var revenue = topPipelines.Select(x => x.Revenue).ToList();
            // The total covers only the pipelines kept by TopPipelinesValue, so growth compares
            // top-five totals.
            var totalAmount = topPipelines.Sum(x => x.Revenue);

            return (pipelineNames, revenue, totalAmount);
        }
    }
}
