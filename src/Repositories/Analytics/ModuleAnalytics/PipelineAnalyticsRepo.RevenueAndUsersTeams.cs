/*
 * Finds the five top-level or child pipelines with the highest won-deal revenue for the account,
 * and answers a request for pipelines connected with users or teams.
 * Top5PipelinesWithHighestRevenue loads the pipeline tree and picks a filter from the caller's
 * visibility. It then passes the narrowed list to TopPipelinesHighestRevenue, which maps each leaf
 * pipeline through MapTopPipelinesHighestRevenue and ranks the results. Revenue counts only deals
 * on boards named "Won" that GetFilteredDeals keeps for the date range and, when given, the user
 * and team ids. GetPipelinesConnectedWithUsersTeams resolves a date range from the request and
 * wraps the result in a ResponseType.
 */
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.DTO.Analytics.ModuleAnalytics.Pipeline;
using obnora.Middlewares;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Enums.RoleEnums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using HtmlAgilityPack;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using NPOI.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Threading.Tasks;


namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
    {
        /// <summary>
        /// Returns two parallel lists: the name at index i belongs to the revenue at index i. Both
        /// are in descending revenue order and hold at most five entries.
        /// </summary>
        private async Task<(List<string> topPipelinesWithHighestRevenue, List<double> revenue)> Top5PipelinesWithHighestRevenue(DateTime startDate, DateTime endDate)
        {
            var userTimezone = _jwtToken.ExtractTimezone();
            var authUserId = _jwtToken.ExtractUserId();

            var extractParentId = new ExtractParentId(_dbContext);
            // Pipelines are stored under the account's parent id, so both the query and the owner
            // check below compare against it rather than against the caller's own id.
            var parentId = await extractParentId.GetParentIdAsync(authUserId);

            // Retrieve user visibility level
            var visibility_handler = new GetVisibilityLevel(_dbContext);
            var visibility = await visibility_handler.GetVisibilityAsync(authUserId, "Module Based Analytics");

            // The incoming dates are treated as whole days in the caller's timezone. Start becomes
            // local midnight and end the last tick of its day, and both are converted to UTC
            // before they are compared with deal data.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            //added Hierarchy of Child Pipelines so that we can track nested pipelines both Header pipelines and Child pipelines
            var cat = _dbContext.Pipelines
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
                .AsNoTracking().Where(p => p.ParentId == null && p.UserId == parentId)
                .AsSplitQuery();

            var TopPipelines = new List<Top5PipelinesWithHighestRevenue>();

            var pipelines = await cat.ToListAsync();
            //the user is a super admin
            if (parentId == authUserId || visibility == VisibilityLevel.All)
            {
                // The account owner (parent id equals caller id) or a caller with All visibility
                // gets the unrestricted filter, and the revenue mapping is called without user or
                // team ids.
                pipelines = FilterPipelinesForAll(pipelines, startDate, endDate);
                TopPipelines = TopPipelinesHighestRevenue(pipelines, startDate, endDate);
            }
            //the user is not a super admin but has team and is the member of a team
            else if (visibility == VisibilityLevel.Team)
            {

                // get all the team ids of the user'
                var teamIds = await _dbContext.UserTeams.Where(ut => ut.UserId == authUserId).Select(ut => ut.TeamId).ToListAsync();

                // Team ids come from the caller's UserTeams rows and narrow both the pipelines and
                // the deals counted for them.
                pipelines = FilterPipelinesForTeam(pipelines, authUserId, teamIds, startDate, endDate);
                TopPipelines = TopPipelinesHighestRevenue(pipelines, startDate, endDate, authUserId, teamIds);
            }
            //the user has no team and not a super admin
            else
            {
                // Without team visibility, only the caller's own id narrows pipelines and deals.
                pipelines = FilterPipelinesForSelf(pipelines, authUserId, startDate, endDate);
                TopPipelines = TopPipelinesHighestRevenue(pipelines, startDate, endDate, authUserId);
            }

            var Pipelines = TopPipelines.Select(x => x.Name).ToList();
            var totalamount = TopPipelines.Select(x => x.Revenue).ToList();

            return (Pipelines, totalamount);
        }

        private List<Top5PipelinesWithHighestRevenue> TopPipelinesHighestRevenue(
            List<Pipeline> pipelines,
            DateTime startDate,
            DateTime endDate,
            Guid? authUserId = null,
            List<Guid>? teamIds = null
            )
        {
            // A top-level pipeline without children is ranked itself. One with children is
            // replaced by its children, so its own boards are not counted. Results are sorted by
            // revenue, totals of zero or less are dropped, and the first five are kept: revenues
            // 900, 0, 300, 50 become 900, 300, 50.
            return pipelines
                .SelectMany(pipeline => !pipeline.Children.Any() ? new List<Top5PipelinesWithHighestRevenue>
                    {
                        MapTopPipelinesHighestRevenue(pipeline, startDate, endDate, authUserId, teamIds)
                    }
                    : pipeline.Children.Select(child => MapTopPipelinesHighestRevenue(child, startDate, endDate, authUserId, teamIds))
                )
                .OrderByDescending(p => p.Revenue)
                .Where(p => p.Revenue > 0)
                .Take(5)
                .ToList();
        }


        private Top5PipelinesWithHighestRevenue MapTopPipelinesHighestRevenue(
            Pipeline pipeline,
            DateTime startDate,
            DateTime endDate,
            Guid? authUserId = null,
            List<Guid>? teamIds = null
            )
        {

            // Boards match only on the exact, case-sensitive name "Won".
            var winBoards = pipeline.Boards.Where(b => b.Name == "Won").ToList();
            var filterdDeals = GetFilteredDeals(winBoards, startDate, endDate, teamIds, authUserId);

            // Null amounts count as 0, so a pipeline whose kept deals all lack an amount ends with
            // revenue 0 and is then dropped by the Revenue > 0 check.
            var revenue = filterdDeals.Sum(d => d.Amount ?? 0);

            var TopPipelineDetails = new Top5PipelinesWithHighestRevenue()
            {
                Name = pipeline.Name,
                Revenue = revenue,
            };

            return TopPipelineDetails;
        }

        /// <summary>
        /// The visibility level is only echoed in the response as Roles; the pipelines and counts
        /// come from PipelinesConnectedWithUsersTeams. Any exception becomes a 500 whose message is
        /// the inner exception's message when one exists.
        /// </summary>
        public async Task<ResponseType> GetPipelinesConnectedWithUsersTeams(ModuleAnalyticsFilter dto)
        {
            try
            {
                var authUserId = _jwtToken.ExtractUserId();

                // Retrieve user visibility level
                var visibility_handler = new GetVisibilityLevel(_dbContext);
                var visibility = await visibility_handler.GetVisibilityAsync(authUserId, "Module Based Analytics");

                // Both bounds stay at DateTime.MinValue when the request has neither a preset
                // filter nor a complete custom range.
                DateTime startDate_1 = DateTime.MinValue;
                DateTime endDate_1 = DateTime.MinValue;

                if(dto.FilterBy.HasValue)
                {
                    // Get standardized date range based on filter
                    (startDate_1, endDate_1, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                //retrive custom date Range
                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    var day = DateTime.Now;
                    // A custom range needs both ends and overrides a preset filter. Start is cut
                    // to midnight of its day and end moved to the last tick of its day, with no
                    // timezone conversion at this point.
                    startDate_1 = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate_1 = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                }

                (var pipelines, var counts) = await PipelinesConnectedWithUsersTeams(startDate_1, endDate_1, dto.pipelinesConnectedWith);

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = new
                    {
                        Roles = visibility.ToString(),
                        Pipelines = pipelines,
                        Count = counts
                    }
                };

            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }
    }
}
