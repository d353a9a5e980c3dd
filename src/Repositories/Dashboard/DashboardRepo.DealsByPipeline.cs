/*
 * Counts deals that the signed-in user can see. It gives either one count per creation date for
 * chosen boards of one pipeline, or one count per board across the pipeline tree the user can see.
 * Each method loads boards through Entity Framework with their deals, deal users and deal teams,
 * then filters and groups them in memory. One visibility test recurs: for Global and Self the user
 * must be among a deal's users. For any other level, a deal shared with one of userTeamIds also
 * qualifies.
 */
using Dapper;
using obnora.Data;
using obnora.DTO;
using obnora.DTO.Dashboard;
using obnora.DTO.Organization.ServiceLevelAgreement;
using obnora.DTO.Settings.TicketPriority;
using obnora.Models;
using obnora.Services;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using System.Linq;
using static obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo(
            AppDbContext appDbContext,
            IUtilityService utilityService,
            IDapperWrapper dapperWrapper
        ) : IDashboardRepo
    {
        /// <summary>
        /// Returns one row per creation date, newest first, with the number of matching deals.
        /// pipelineId and boardIds are compared as text against each id's ToString form.
        /// </summary>
        public async Task<(List<DealsWithPipelinesDto> deals, int totalRows)> GetNumberOfDealsByPipelineAsync(
            string timezone, string pipelineId, List<string> boardIds, DateTime startDate, DateTime endDate, Guid authUserId, RoleEnums.VisibilityLevel visibility, List<Guid>? userTeamIds)
        {
            // Base query filtering deals based on pipeline, boards, dates and visibility
            var boards = await appDbContext.Boards
                .Where(b => boardIds.Contains(b.Id.ToString()) && b.PipelineId.ToString() == pipelineId)
                .Include(b => b.Deals)
                    .ThenInclude(d => d.DealUsers)
                .Include(b => b.Deals)
                    .ThenInclude(d => d.DealTeams)
                        .ThenInclude(dt => dt.Team)
                .ToListAsync();

            // No requested board belongs to this pipeline, so there is nothing to group and the
            // result is an empty page with a total of 0.
            if (boards.Count == 0)
                return ([], 0);

            // A deal counts when either CreatedAt or UpdatedAt falls in the range. The conditional
            // binds as cond ? A : (B || C), so Global and Self accept only deals listing the user,
            // while other levels also accept team-linked deals. The enumerable is deferred, so
            // each of the two groupings below evaluates the filter again.
            var query = boards
                .SelectMany(b => b.Deals)
                .Where(d =>
                    (TimeRange.IsWithinDateRange(d.CreatedAt, startDate, endDate) ||
                     TimeRange.IsWithinDateRange(d.UpdatedAt, startDate, endDate)) &&
                    (visibility == RoleEnums.VisibilityLevel.Global || visibility == RoleEnums.VisibilityLevel.Self
                        ? d.DealUsers.Any(du => du.UserId == authUserId)
                        : d.DealTeams.Any(dt => userTeamIds!.Contains(dt.TeamId))
                        ||
                        d.DealUsers.Any(du => du.UserId == authUserId)));

            // Groups by the date of CreatedAt even when the deal got in through UpdatedAt, so a
            // key can lie before startDate. The label keeps only the weekday and the day of the
            // month, for example 'Monday 05'. Page 2 with a PageSize of 10 skips 10 groups and
            // returns groups 11 to 20.
            var result = query
                .GroupBy(d => d.CreatedAt.Date)
                .OrderByDescending(g => g.Key)
                .Select(g => new DealsWithPipelinesDto
                {
                    CreatedDate = g.Key.ToString("dddd dd"),
                    NoOfDeals = g.Count()
                })
                .Skip((PageNumber - 1) * PageSize)
                .Take(PageSize)
                .ToList();
            // The total is the number of distinct creation dates, not of deals, so it matches the
            // paged group list.
            var totalRows = query
                .GroupBy(d => d.CreatedAt.Date)
                .Count();

            return (result, totalRows);
        }

        /// <summary>
        /// Uses the same boards, filter, grouping and paging as GetNumberOfDealsByPipelineAsync,
        /// but shapes each date group as a Label and Value chart point.
        /// </summary>
        public async Task<(List<DashboardKpiResponseDto> deals, int totalRows)> GetNumberOfDealsByPipelineCharAsync(
            string timezone, string pipelineId, List<string> boardIds, DateTime startDate, DateTime endDate, Guid authUserId, RoleEnums.VisibilityLevel visibility, List<Guid>? userTeamIds)
        {
            // Base query filtering deals based on pipeline, boards, dates and visibility
            var boards = await appDbContext.Boards
               .Where(b => boardIds.Contains(b.Id.ToString()) && b.PipelineId.ToString() == pipelineId)
               .Include(b => b.Deals)
                   .ThenInclude(d => d.DealUsers)
               .Include(b => b.Deals)
                   .ThenInclude(d => d.DealTeams)
                       .ThenInclude(dt => dt.Team)
               .ToListAsync();

            // With no matching board this enumerable is empty, so the method still returns an
            // empty list and 0 without an early return.
            var query = boards
                .SelectMany(b => b.Deals)
                .Where(d =>
                    (TimeRange.IsWithinDateRange(d.CreatedAt, startDate, endDate) ||
                     TimeRange.IsWithinDateRange(d.UpdatedAt, startDate, endDate)) &&
                    (visibility == RoleEnums.VisibilityLevel.Global || visibility == RoleEnums.VisibilityLevel.Self
                            ? d.DealUsers.Any(du => du.UserId == authUserId)
                            : d.DealTeams.Any(dt => userTeamIds!.Contains(dt.TeamId))
                            ||
                            d.DealUsers.Any(du => du.UserId == authUserId)));

            var result = query
                .GroupBy(d => d.CreatedAt.Date)
                .OrderByDescending(g => g.Key)
                .Select(g => new DashboardKpiResponseDto
                {
                    Label = g.Key.ToString("dddd dd"),
                    Value = g.Count()
                })
                .Skip((PageNumber - 1) * PageSize)
                .Take(PageSize)
                .ToList();
            var totalRows = query
                .GroupBy(d => d.CreatedAt.Date)
                .Count();

            return (result, totalRows);
        }

        /// <summary>
        /// Builds a tree of root pipelines, each with either its visible child pipelines or its own
        /// boards, plus the count of in-range visible deals on each board. Step 1 picks the
        /// pipelines, step 2 loads their boards and deals, and step 3 assembles the tree in memory.
        /// </summary>
        public async Task<List<DashboardKpiByPipelineOrBoardResponseDto>> GetNumberOfDealsByPipelineOrBoardAsync(
            string timezone, DateTime startDate, DateTime endDate, Guid authUserId, RoleEnums.VisibilityLevel visibility, List<Guid>? userTeamIds)
        {
            // Step 1: Query pipelines based on visibility
            var pipelines = new List<Pipeline>();

            // Levels other than Global, Self and Team leave pipelines empty, so no board matches
            // and the method returns an empty list.
            if (visibility == RoleEnums.VisibilityLevel.Global || visibility == RoleEnums.VisibilityLevel.Self)
            {
                // Only root pipelines are kept. Inside this branch visibility is never Team, so
                // each conditional resolves to its PipelineUsers test. A root qualifies when one
                // of its children lists the user, or when it lists the user itself, with or
                // without children. The roots come back sorted by name.
                pipelines = await appDbContext.Pipelines
                    .Where(p =>
                        (p.ParentId == null && p.Children.Any() && p.Children.Any(child =>
                            visibility == RoleEnums.VisibilityLevel.Team
                                ? child.PipelineTeams.Any(ct => userTeamIds!.Contains(ct.TeamId))
                                : child.PipelineUsers.Any(cu => cu.UserId == authUserId)))
                        ||
                        (p.ParentId == null && !p.Children.Any() && (visibility == RoleEnums.VisibilityLevel.Team
                            ? p.PipelineTeams.Any(pt => userTeamIds!.Contains(pt.TeamId))
                            : p.PipelineUsers.Any(pu => pu.UserId == authUserId)))
                        ||
                        (p.ParentId == null && p.Children.Any() && (visibility == RoleEnums.VisibilityLevel.Team
                            ? p.PipelineTeams.Any(pt => userTeamIds!.Contains(pt.TeamId))
                            : p.PipelineUsers.Any(pu => pu.UserId == authUserId))))
                    .Include(p => p.Children)
                        .ThenInclude(c => c.PipelineTeams)
                    .Include(p => p.Children)
                        .ThenInclude(c => c.PipelineUsers)
                    .Include(p => p.PipelineTeams)
                    .Include(p => p.PipelineUsers)
                    .OrderBy(p => p.Name)
                    .ToListAsync();
            }
            else if (visibility == RoleEnums.VisibilityLevel.Team)
            {
                // At Team level, a root is kept when it or any of its children is linked to one of
                // userTeamIds. Only team links are loaded, because step 3 tests PipelineTeams for
                // this level.
                pipelines = await appDbContext.Pipelines
                    .Where(p =>
                        p.ParentId == null &&
                        (p.PipelineTeams.Any(pt => userTeamIds!.Contains(pt.TeamId)) ||
                         p.Children.Any(c => c.PipelineTeams.Any(ct => userTeamIds!.Contains(ct.TeamId)))))
                    .Include(p => p.Children)
                        .ThenInclude(c => c.PipelineTeams)
                    .Include(p => p.PipelineTeams)
                    .OrderBy(p => p.Name)
                    .ToListAsync();
            }

            // Step 2: Apply date filtering via boards and deals
            var boards = await appDbContext.Boards
                .Where(b => pipelines.Select(p => p.Id).Contains(b.PipelineId))
                .Include(b => b.Deals)
                    .ThenInclude(d => d.DealUsers)
                .Include(b => b.Deals)
                    .ThenInclude(d => d.DealTeams)
                        .ThenInclude(dt => dt.Team)
                .ToListAsync();

            // Keeps only boards that have at least one deal passing the date and visibility test,
            // so boards without such deals get no entry.
            var query = boards
                .Where(b => b.Deals.Any(d =>
                    (TimeRange.IsWithinDateRange(d.CreatedAt, startDate, endDate) ||
                     TimeRange.IsWithinDateRange(d.UpdatedAt, startDate, endDate)) &&
                    (visibility == RoleEnums.VisibilityLevel.Global || visibility == RoleEnums.VisibilityLevel.Self
                            ? d.DealUsers.Any(du => du.UserId == authUserId)
                            : d.DealTeams.Any(dt => userTeamIds!.Contains(dt.TeamId))
                            ||
                            d.DealUsers.Any(du => du.UserId == authUserId))));

            // Value repeats the deal test as a count, so it is at least 1. For example, a board
            // with 5 deals, 3 of them in range and visible, yields 3.
            var boardDeals = query
                .Select(b => new DashboardKpiResponseDto
                {
                    PipelineId = b.Pipeline.Id,
                    BoardId = b.Id,
                    Label = b.Name,
                    Value = b.Deals.Count(d =>
                        (TimeRange.IsWithinDateRange(d.CreatedAt, startDate, endDate) ||
                         TimeRange.IsWithinDateRange(d.UpdatedAt, startDate, endDate)) &&
                        (visibility == RoleEnums.VisibilityLevel.Global || visibility == RoleEnums.VisibilityLevel.Self
                                ? d.DealUsers.Any(du => du.UserId == authUserId)
                                : d.DealTeams.Any(dt => userTeamIds!.Contains(dt.TeamId))
                                ||
                                d.DealUsers.Any(du => du.UserId == authUserId)))
                })
                .ToList();

            // Step 3: Build structured response
            var dashboardKpiByPipelineOrBoardResponseDto = pipelines
                .Select(pipeline =>
                {
                    // A child is shown when it is linked to the user's teams at Team level, or to
                    // the user at other levels. It takes the board records whose PipelineId equals
                    // its own id.
                    var filteredChildren = pipeline.Children
                        .Where(child => visibility == RoleEnums.VisibilityLevel.Team
                            ? child.PipelineTeams.Any(pt => userTeamIds!.Contains(pt.TeamId))
                            : child.PipelineUsers.Any(pu => pu.UserId == authUserId))
                        .Select(child => new DashboardKpiByPipelineOrBoardResponseDto
                        {
                            PipelineId = child.Id,
                            PipelineName = child.Name,
                            PipelineBoardResponse = boardDeals
                                .Where(b => b.PipelineId == child.Id)
                                .Select(b => new DashboardKpiResponseDto
                                {
                                    Label = b.Label,
                                    Value = b.Value,
                                    BoardId = b.BoardId
                                }).ToList()
                        })
                        .OrderBy(c => c.PipelineName)
                        .ToList();

                    // A root shows either its visible children or its own boards, never both. With
                    // 2 visible children, PipelineChildResponse holds them and
                    // PipelineBoardResponse is null; with none, the root's own board records are
                    // listed instead.
                    return new DashboardKpiByPipelineOrBoardResponseDto
                    {
                        PipelineId = pipeline.Id,
                        PipelineName = pipeline.Name,
                        PipelineChildResponse = filteredChildren.Count > 0 ? filteredChildren : null,
                        PipelineBoardResponse = filteredChildren.Count == 0
                            ? boardDeals
                                .Where(b => b.PipelineId == pipeline.Id)
                                .Select(board => new DashboardKpiResponseDto
                                {
                                    Label = board.Label,
                                    Value = board.Value,
                                    BoardId = board.BoardId
                                }).ToList()
                            : null
                    };
                })
                .ToList();

            return dashboardKpiByPipelineOrBoardResponseDto;
        }

    }
}
