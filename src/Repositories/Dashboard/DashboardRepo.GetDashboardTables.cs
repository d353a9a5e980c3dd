/*
 * Builds the dashboard's pipeline table. It loads the root pipelines owned by the caller's parent
 * account, along with their boards, deals and one level of child pipelines, and picks the
 * pipelines and deals that the caller's visibility level allows. Three local lambdas capture the
 * request parameters: filterDeals narrows a deal sequence by status, creation date and run type,
 * and countDeals and sumDealsAmount apply the status test again before counting or summing. The
 * finished rows are then filtered by name search and reordered by created date and deal count.
 */
using obnora.Data;
using obnora.DTO.Dashboard;
using obnora.DTO.Deal;
using obnora.Models;
using obnora.Services.Users;
using obnora.Utils;
using obnora.Utils.Enums;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {

        /// <summary>
        /// Returns one row per visible root pipeline, with its child pipelines nested in Children.
        /// Known dealStatus values are "closed", "all-open", "won" and "lost", and any other value,
        /// including null, means not closed. The run parameter accepts "team" or "individual". A
        /// sort of 1 or null orders by ascending created date, 2 by descending, and any other value
        /// keeps the order built earlier.
        /// </summary>
        public async Task<List<DealsWithPipelinesDto>> GetDashboardTables(DateOnly? startDate, DateOnly? endDate, string? dealStatus, string? run, string? search, byte? sort)
        {
            // The user's timezone and date and time formats are read once here and passed to every
            // CreatedDate conversion below.
            var userTimezone = _authService.ExtractTimezone();
            var userDateFormat = _authService.ExtractDateFormat();
            var userTimeFormat = _authService.ExtractTimeFormat();
            var userCurrency = _authService.ExtractCurrency();

            var authUserId = _authService.ExtractUserId();

            // Root pipelines are matched on the parent account's id rather than the caller's, so
            // users under the same parent share one set of pipelines.
            var parentId = await _teamsService.GetParentIdAsync(authUserId);

            var getVisibility = new Helper.GetVisibilityLevel(_dbContext);
            // The level stored for the "Dashboard" area decides which of the three branches below
            // builds the rows.
            VisibilityLevel visibilityLevel = await getVisibility.GetVisibilityAsync(authUserId, "Dashboard");

            // Only root pipelines are selected (ParentId null), and their children come in through
            // Include. AsSplitQuery sends each include chain as a separate SQL query, so the deal,
            // user and team collections are not multiplied into one wide join.
            var query = _dbContext.Pipelines
            .Include(p => p.Boards)
                .ThenInclude(b => b.Deals)
                    .ThenInclude(d => d.DealUsers)
                        .ThenInclude(u => u.User)
            .Include(p => p.Boards)
                .ThenInclude(b => b.Deals)
                    .ThenInclude(d => d.DealTeams)
                        .ThenInclude(t => t.Team)
            .Include(p => p.Children)
                .ThenInclude(c => c.Boards)
                    .ThenInclude(b => b.Deals)
                        .ThenInclude(d => d.DealUsers)
                            .ThenInclude(u => u.User)
            .Include(p => p.Children)
                .ThenInclude(c => c.Boards)
                    .ThenInclude(b => b.Deals)
                        .ThenInclude(d => d.DealTeams)
                            .ThenInclude(t => t.Team)
            .Include(p => p.PipelineUsers)
            .Include(p => p.PipelineTeams)
            .Include(p => p.Children)
                .ThenInclude(c => c.PipelineUsers)
            .Include(p => p.Children)
                .ThenInclude(c => c.PipelineTeams)
            .Where(p => p.ParentId == null && p.UserId == parentId)
            .AsSplitQuery();

            // FILTER FUNCTION
            var filterDeals = (IEnumerable<Deal> deals) =>
            {
                // Status filtering happens in memory on the loaded deals. The "all-open" case also
                // drops won and lost deals, while the fallback case drops only closed ones.
                if (dealStatus == "closed")
                {
                    deals = deals.Where(d => d.IsClosed);
                }
                else if (dealStatus == "all-open")
                {
                    deals = deals.Where(d => !d.IsClosed && !d.IsLost && !d.IsWon);
                }
                else if (dealStatus == "won")
                {
                    deals = deals.Where(d => d.IsWon);
                }
                else if (dealStatus == "lost")
                {
                    deals = deals.Where(d => d.IsLost);
                }
                else
                {
                    deals = deals.Where(d => !d.IsClosed);
                }

                // Only the calendar date of CreatedAt is compared and both bounds are inclusive,
                // so a deal created late on the endDate day still passes.
                if (startDate.HasValue)
                {
                    deals = deals.Where(d => DateOnly.FromDateTime(d.CreatedAt) >= startDate.Value);
                }

                if (endDate.HasValue)
                {
                    deals = deals.Where(d => DateOnly.FromDateTime(d.CreatedAt) <= endDate.Value);
                }
                // A deal linked to both a team and a user passes either run filter. Any other run
                // value, including null, applies no restriction.
                if (run == "team")
                {
                    deals = deals.Where(d => d.DealTeams.Count() > 0);
                }
                else if (run == "individual")
                {
                    deals = deals.Where(d => d.DealUsers.Count() > 0);
                }

                // The returned sequence is lazy, and it is enumerated only when countDeals or
                // sumDealsAmount consumes it.
                return deals;
            };

            // Uses the same status test as filterDeals, so on filterDeals output it sums every
            // remaining deal. An empty sequence yields 0.
            var sumDealsAmount = (IEnumerable<Deal> deals) =>
            {
                if (dealStatus == "won")
                {
                    return deals.Where(d => d.IsWon).Sum(d => d.Amount);
                }
                else if (dealStatus == "lost")
                {
                    return deals.Where(d => d.IsLost).Sum(d => d.Amount);
                }
                else if (dealStatus == "all-open")
                {
                    return deals.Where(d => !d.IsClosed && !d.IsLost && !d.IsWon).Sum(d => d.Amount);
                }
                else if (dealStatus == "closed")
                {
                    return deals.Where(d => d.IsClosed).Sum(d => d.Amount);
                }
                else
                {
                    return deals.Where(d => !d.IsClosed).Sum(d => d.Amount);
                }

                
            };

            // Mirrors sumDealsAmount's status branches but counts instead of summing. No deals
            // gives 0.
            var countDeals = (IEnumerable<Deal> deals) =>
            {
                if (dealStatus == "won")
                {
                    return deals.Where(d => d.IsWon).Count();
                }
                else if (dealStatus == "lost")
                {
                    return deals.Where(d => d.IsLost).Count();
                }
                else if (dealStatus == "all-open")
                {
                    return deals.Where(d => !d.IsClosed && !d.IsLost && !d.IsWon).Count();
                }
                else if (dealStatus == "closed")
                {
                    return deals.Where(d => d.IsClosed).Count();
                }
                else
                {
                    return deals.Where(d => !d.IsClosed).Count();
                }
            };

            // Each of the three branches below replaces this list, so it ends up empty only when
            // no pipeline qualifies.
            var allPipelines = new List<DealsWithPipelinesDto>();


            // SUPER ADMIN LEVEL (senior/not senior user)
            if (parentId == authUserId || visibilityLevel == VisibilityLevel.All)
            {
                // The parent account itself, or anyone with the All level, sees every root
                // pipeline of the parent and all of its deals.
                var rootPipelines = await query.ToListAsync();


                // Pipelines with children come first, then names in alphabetical order. OrderBy is
                // stable, so this order survives as the tie-breaker when the later sort finds
                // equal CreatedDate and NoOfDeals.
                allPipelines = rootPipelines.OrderByDescending(p => p.Children.Any()) // root first
                        .ThenBy(p => p.Name) // then alphabetically
                        .Select(p => new DealsWithPipelinesDto
                        {
                            PipelineId = p.Id,
                            PipelineName = p.Name,
                            NoOfDeals = countDeals(filterDeals(p.Boards.SelectMany(b => b.Deals))),
                            TotalValue = sumDealsAmount(filterDeals(p.Boards.SelectMany(b => b.Deals))),
                            CreatedDate = p.CreatedDate.HasValue ? _utils.UtcToUserTimeForResponse(p.CreatedDate, "date", userTimezone, userDateFormat, userTimeFormat) : null,
                            Children = p.Children
                            .OrderByDescending(c => c.Children.Any()) // root first
                            .ThenBy(p => p.Name) // then alphabetically
                            .Select(c => new DealsWithPipelinesDto
                            {
                                PipelineId = c.Id,
                                PipelineName = c.Name,
                                NoOfDeals = countDeals(filterDeals(c.Boards.SelectMany(b => b.Deals))),
                                TotalValue = sumDealsAmount(filterDeals(c.Boards.SelectMany(b => b.Deals))),
                                CreatedDate = c.CreatedDate.HasValue ? _utils.UtcToUserTimeForResponse(c.CreatedDate, "date", userTimezone, userDateFormat, userTimeFormat) : null,
                            })
                            .ToList(),
                        }).ToList();
            }

            // TEAM LEVEL (team user)
            else if (visibilityLevel == VisibilityLevel.Team)
            {
                // getting all the team user belong to
                var userTeamIds = await _dbContext.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();

                // This filter runs in the database. A root is kept if it, or any of its children,
                // is linked to one of the caller's teams or directly to the caller. A matched root
                // carries all of its children, and only their deal totals are restricted below.
                var teamPipeline = await query
                    .Where(p =>
                        (p.PipelineTeams.Any(pt => userTeamIds.Contains(pt.TeamId)) ||
                        p.PipelineUsers.Any(pu => pu.UserId == authUserId) ||
                        p.Children.Any(child => child.PipelineTeams.Any(pt => userTeamIds.Contains(pt.TeamId)) ||
                        child.PipelineUsers.Any(pu => pu.UserId == authUserId))))
                    .OrderByDescending(p => p.Children.Any()) // root first
                    .ThenBy(p => p.Name) // then alphabetical
                    .ToListAsync();

                // A deal counts only if the caller is one of its users or one of its teams is
                // among the caller's teams. For example, a deal assigned only to team 5 counts for
                // a member of team 5 but not for anyone else. The status, date and run filters
                // then apply on top.
                allPipelines = teamPipeline
                    .Select(p => new DealsWithPipelinesDto
                    {
                        PipelineId = p.Id,
                        PipelineName = p.Name,

                        NoOfDeals = countDeals(filterDeals(p.Boards.SelectMany(b => b.Deals)
                    .Where(d =>
                        d.DealUsers.Any(du => du.UserId == authUserId) ||
                        d.DealTeams.Any(t => userTeamIds.Contains(t.TeamId))))),

                        TotalValue = sumDealsAmount(filterDeals(p.Boards.SelectMany(b => b.Deals)
                    .Where(d =>
                        d.DealUsers.Any(du => du.UserId == authUserId) ||
                        d.DealTeams.Any(t => userTeamIds.Contains(t.TeamId))))),

                        CreatedDate = p.CreatedDate.HasValue ? _utils.UtcToUserTimeForResponse(p.CreatedDate, "date", userTimezone, userDateFormat, userTimeFormat) : null,

                        Children = p.Children
                            .Select(c => new DealsWithPipelinesDto
                            {
                                PipelineId = c.Id,
                                PipelineName = c.Name,

                                NoOfDeals = countDeals(filterDeals(c.Boards.SelectMany(b => b.Deals)
                                    .Where(d =>
                                        d.DealUsers.Any(du => du.UserId == authUserId) ||
                                        d.DealTeams.Any(t => userTeamIds.Contains(t.TeamId))))),

                                TotalValue = sumDealsAmount(filterDeals(c.Boards.SelectMany(b => b.Deals)
                                    .Where(d =>
                                        d.DealUsers.Any(du => du.UserId == authUserId) ||
                                        d.DealTeams.Any(t => userTeamIds.Contains(t.TeamId))))),

                                CreatedDate = c.CreatedDate.HasValue ? _utils.UtcToUserTimeForResponse(c.CreatedDate, "date", userTimezone, userDateFormat, userTimeFormat) : null,

                            }).ToList()
                    })
                    .ToList();
            }

            // SELF LEVEL
            else
            {

                // At the self level only direct pipeline membership counts. A root is kept if the
                // caller is a user of it or of one of its children, and team links are ignored.
                var userPipeline = await query
                  .Where(p => p.PipelineUsers.Any(pu => pu.UserId == authUserId)
                          || p.Children.Any(child => child.PipelineUsers.Any(pu => pu.UserId == authUserId)))
                  .OrderByDescending(p => p.Children.Any()) // root first
                  .ThenBy(p => p.Name) // then alphabetical
                  .ToListAsync();

                // Deals count only when the caller is listed in DealUsers. A deal reaching the
                // caller only through a team adds nothing to NoOfDeals or TotalValue.
                allPipelines = userPipeline
                    .Select(p => new DealsWithPipelinesDto
                    {
                        PipelineId = p.Id,
                        PipelineName = p.Name,

                        NoOfDeals = countDeals(filterDeals(p.Boards.SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == authUserId)))),

                        TotalValue = sumDealsAmount(filterDeals(p.Boards.SelectMany(b => b.Deals)
                      .Where(d => d.DealUsers.Any(du => du.UserId == authUserId)))),

                        CreatedDate = p.CreatedDate.HasValue ? _utils.UtcToUserTimeForResponse(p.CreatedDate, "date", userTimezone, userDateFormat, userTimeFormat) : null,

                        Children = p.Children
                            .Select(c => new DealsWithPipelinesDto
                            {
                                PipelineId = c.Id,
                                PipelineName = c.Name,

                                NoOfDeals = countDeals(filterDeals(c.Boards.SelectMany(b => b.Deals)
                                    .Where(d => d.DealUsers.Any(du => du.UserId == authUserId)))),

                                TotalValue = sumDealsAmount(filterDeals(c.Boards.SelectMany(b => b.Deals)
                                  .Where(d => d.DealUsers.Any(du => du.UserId == authUserId)))),

                                CreatedDate = c.CreatedDate.HasValue ? _utils.UtcToUserTimeForResponse(c.CreatedDate, "date", userTimezone, userDateFormat, userTimeFormat) : null,

                            })
                            .ToList()
                    })
                    .ToList();

            }

            // The search is a case-insensitive substring match on root pipeline names only. A
            // child whose name matches does not keep its root, and the children of a kept root are
            // not filtered.
            if (!string.IsNullOrEmpty(search))
            {
                allPipelines = allPipelines.Where(p => p.PipelineName.ToLower().Contains(search.ToLower())).ToList();
            }

            // SORTING
            if (sort != null)
            {
                // Sort 1 puts the oldest CreatedDate first and, on equal dates, the pipeline with
                // fewer deals first. Rows with a null CreatedDate come before all others.
                if (sort == 1)
                {
                    allPipelines = allPipelines.OrderBy(p => p.CreatedDate).ThenBy(p => p.NoOfDeals).ToList();
                }
                else if (sort == 2)
                {
                    // Sort 2 reverses only the date order. Pipelines with equal dates are still
                    // ordered by ascending deal count.
                    allPipelines = allPipelines.OrderByDescending(p => p.CreatedDate).ThenBy(p => p.NoOfDeals).ToList();
                }
            }
            else
            {
                // With no sort given, the result matches sort 1, so the children-first ordering
                // built above applies only among rows with equal date and deal count.
                allPipelines = allPipelines.OrderBy(p => p.CreatedDate).ThenBy(p => p.NoOfDeals).ToList();
            }

            // Child rows keep the order chosen in each branch, because the search and sort steps
            // act on root rows only.
            return allPipelines;
        }
    }
}
