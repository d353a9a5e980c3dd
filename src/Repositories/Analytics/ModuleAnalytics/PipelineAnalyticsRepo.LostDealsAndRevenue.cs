/*
 * Serves two top-five pipeline charts: pipelines ranked by the value of their lost deals and
 * pipelines ranked by revenue. Each public method settles a date window from a preset or an
 * explicit range and then delegates. The lost-deals path converts the window to UTC and loads the
 * account owner's top-level pipelines with boards, deals, children and their team and user links.
 * It filters those pipelines by the caller's visibility and ranks leaf pipelines by the summed
 * amounts on boards named "Loss". The lost-deals method answers 404 when nothing ranks, while the
 * revenue method answers 200 with labels and values.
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
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
    {
        //Top 5 Pipelines by Lost Deals
        public async Task<ResponseType> GetTop5PipelinesByLostDeals(ModuleAnalyticsFilter dto)
        {
            // The dates start at MinValue and stay so when no preset or full explicit range is
            // supplied.
            try
            {
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                // The explicit range replaces the preset only when both ends are present.
                if (dto.StartDate.HasValue)
                {
                    if (dto.EndDate.HasValue)
                    {
                        DateTime now = DateTime.Now;
                        startDate = dto.StartDate.Value.Date;
                        // The end is pushed to the last tick of its day so that the whole end day
                        // counts.
                        endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    }
                }
                var top5 = await Top5PipelinesByLostDeals(startDate, endDate);

                // An empty ranking is reported as 404 rather than as an empty list.
                if (top5.Count == 0)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Message = "No data found!",
                    };
                }

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Data fetched successfully.",
                    Data = top5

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
        /// Reads the timezone, currency and user id from the token and the account owner and
        /// visibility from the database, then picks the scope applied to the pipelines and their
        /// deals.
        /// </summary>
        private async Task<List<Top5PipelinesByLostDeals>> Top5PipelinesByLostDeals(DateTime startDate, DateTime endDate)
        {

            string userTimezone = _jwtToken.ExtractTimezone();
            string userCurrency = _jwtToken.ExtractCurrency();
            Guid authUserId = _jwtToken.ExtractUserId();

            ExtractParentId parentProperty = new ExtractParentId(_context);
            Guid parentId = await parentProperty.GetParentIdAsync(authUserId);

            GetVisibilityLevel visibilityLevel = new GetVisibilityLevel(_context);
            VisibilityLevel visibility = await visibilityLevel.GetVisibilityAsync(authUserId, "Module Based Analytics");

            // The window is read as calendar days in the user's timezone and converted to UTC.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            // Only the account owner's top-level pipelines are loaded; children arrive through the
            // Include chain with their boards, deals and links. AsSplitQuery sends one SQL
            // statement per included collection.
            var vm = _context.Pipelines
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
                .ThenInclude(p => p.PipelineTeams)
                .Include(p => p.Children)
                .ThenInclude(p => p.PipelineUsers)
                .Where(p => p.ParentId == null && p.UserId == parentId)
                .AsSplitQuery();

            var result = new List<Top5PipelinesByLostDeals>();

            List<Pipeline> pipelines = await vm.ToListAsync();

            // The account owner and All visibility get an unscoped ranking, Team uses the caller's
            // teams plus their id, and any other value falls to Self with the caller's id only.
            if (parentId == authUserId || visibility == VisibilityLevel.All)
            {
                pipelines = FilterPipelinesForAll(pipelines, startDate, endDate);
                result = GetTop5PipelinesLossDeals(pipelines, startDate, endDate, userCurrency);

            }
            else if (visibility == VisibilityLevel.Team)
            {
                List<Guid> teamIds = await _context.UserTeams
                .Where(ut => ut.UserId == authUserId)
                .Select(ut => ut.TeamId)
                .ToListAsync();

                pipelines = FilterPipelinesForTeam(pipelines, authUserId, teamIds, startDate, endDate);
                result = GetTop5PipelinesLossDeals(pipelines, startDate, endDate, userCurrency, authUserId, teamIds);
            }
            else
            {
                pipelines = FilterPipelinesForSelf(pipelines, authUserId, startDate, endDate);
                result = GetTop5PipelinesLossDeals(pipelines, startDate, endDate, userCurrency, authUserId);
            }

            return result;
        }
        /// <summary>
        /// Ranks leaf pipelines, so a parent with children is replaced by its children. Leaves with
        /// at least one lost deal are kept even when their amounts total zero, then the five
        /// largest numeric totals remain. For example, leaves with totals 900, 0 from two deals and
        /// 0 from no deals keep the first two, in that order.
        /// </summary>
        private List<Top5PipelinesByLostDeals> GetTop5PipelinesLossDeals(List<Pipeline> pipelines, DateTime startDate, DateTime endDate, string userCurrency, Guid? authUserId = null, List<Guid>? teamIds = null)
        {
            return pipelines
                .SelectMany(pipeline =>
                {
                    if (!pipeline.Children.Any())
                    {
                        return new[] { MapTop5PipelineLossDeals(pipeline, startDate, endDate, userCurrency, authUserId, teamIds) };
                    }

                    return pipeline.Children.Select(child => MapTop5PipelineLossDeals(child, startDate, endDate, userCurrency, authUserId, teamIds)
                    );
                })
            .Where(p => p.DealsCount > 0).OrderByDescending(p => p.TotalAmount) // Use the actual numeric sum
            .Take(5)
            .ToList();
        }
        /// <summary>
        /// Counts and sums the deals that GetFilteredDeals picks, within the window and scope, from
        /// boards named exactly "Loss".
        /// </summary>
        private Top5PipelinesByLostDeals MapTop5PipelineLossDeals(Pipeline pipeline, DateTime startDate, DateTime endDate, string userCurrency, Guid? authUserId, List<Guid>? teamIds)
        {
            var lossBoards = pipeline.Boards.Where(b => b.Name == "Loss").ToList();
            var deals = GetFilteredDeals(lossBoards, startDate, endDate, teamIds, authUserId);

            //The Sum consist lead loss in board 'Loss'
            var sumLeadLoss = deals.Sum(d => d.Amount ?? 0);

            // Revenue is display text made of the currency's first character, a space and the
            // unformatted sum, so 1500.5 gives that character then " 1500.5". TotalAmount keeps
            // the number used for ranking.
            return new Top5PipelinesByLostDeals
            {
                Id = pipeline.Id,
                Name = pipeline.Name,
                DealsCount = deals.Count(),
                Revenue = $"{userCurrency[0]} {sumLeadLoss}",
                TotalAmount = sumLeadLoss
            };
        }




        //Pipelines with the Highest Revenue
        public async Task<ResponseType> GetTop5PipelinesWithHighestRevenue(ModuleAnalyticsFilter dto)
        {
            // Uses the same window rules as the lost-deals endpoint; the previous-period values
            // are discarded.
            try
            {
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                if (dto.StartDate.HasValue)
                {
                    if (dto.EndDate.HasValue)
                    {
                        DateTime now = DateTime.Now;
                        startDate = dto.StartDate.Value.Date;
                        endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    }
                }
                // Labels and values are returned as they come, so an empty ranking still yields a
                // 200.
                var (labels, values) = await Top5PipelinesWithHighestRevenue(startDate, endDate);

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Data fetched successfully.",
                    Data = new { labels, values }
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
    }
}
