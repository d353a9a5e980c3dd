/*
 * Filters pipeline analytics data by a reporting window and by an "All", team or user scope. Every
 * check treats a record as in range when its CreatedAt or its UpdatedAt lies between startDate and
 * endDate, both ends inclusive, so a deal created before the window but updated inside it still
 * counts. The deal and activity methods flatten boards into deals, and deals into activities. The
 * pipeline filters apply the same window to a pipeline, its direct children and their boards, and
 * hand the deal test to HasDealsWithinDateRange. The queries run as in-memory LINQ over the
 * collections passed in, so the navigation collections they read must already be populated.
 */
using obnora.DTO.Analytics.ModuleAnalytics.Pipeline;
using obnora.Models;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
    {
        /// <summary>
        /// Counts deals on the boards that fall in the window and, when a scope is given, belong to
        /// one of teamIds or to userId. The projection to PipelineDealDto does not change the
        /// count, so the result equals the length of GetFilteredDeals for the same arguments.
        /// </summary>
        private int GetDealsCount(IEnumerable<Board> boards, DateTime startDate, DateTime endDate, List<Guid> teamIds, Guid? userId)
        {
            // Both null is the "All" scope. Any non-null value, even an empty teamIds list, takes
            // the scoped branch below; with an empty list no team can match, so only userId
            // decides.
            if (teamIds == null && userId == null)
            {
                // For "All" option, no team or user filtering needed
                return boards
                    .SelectMany(b => b.Deals)
                    .Where(d => (d.CreatedAt >= startDate && d.CreatedAt <= endDate) || (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate))
                    .Select(d => new PipelineDealDto
                    {
                        DealName = d.Name,
                        Amount = d.Amount
                    }).Count();
            }

            // Because && binds tighter than ||, a deal matches on (teamIds set and a team hit) or
            // on a user hit. When userId is null the user comparison is never true, so only teams
            // decide; for example, teamIds = [T1] matches a deal linked to T1 whatever its users.
            return boards
                .SelectMany(b => b.Deals)
                .Where(d =>
                    (teamIds != null && d.DealTeams.Any(dt => teamIds.Contains(dt.TeamId)) || d.DealUsers.Any(du => du.UserId == userId)) &&
                    ((d.CreatedAt >= startDate && d.CreatedAt <= endDate) || (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate)))
                .Select(d => new PipelineDealDto
                {
                    DealName = d.Name,
                    Amount = d.Amount
                }).Count();
        }

        /// <summary>
        /// Counts activities of every deal on the boards that fall in the window; the result equals
        /// the length of GetFilteredActivities for the same arguments.
        /// </summary>
        private int GetActivitiesCount(IEnumerable<Board> boards, DateTime startDate, DateTime endDate, List<Guid> teamIds, Guid? userId)
        {
            if (teamIds == null && userId == null)
            {
                // For "All" option, no team or user filtering needed
                return boards
                    .SelectMany(b => b.Deals)
                    .SelectMany(d => d.Activities)
                    .Where(a => (a.CreatedAt >= startDate && a.CreatedAt <= endDate) || (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate))
                    .Select(a => new ActivityDto
                    {
                        ActivityName = a.Name
                    }).Count();
            }

            // Here teamIds only selects this branch, and matching uses ActivityUsers against
            // userId alone. With userId null, no activity matches and the count is 0.
            return boards
                .SelectMany(b => b.Deals)
                .SelectMany(d => d.Activities)
                .Where(a => a.ActivityUsers.Any(du => du.UserId == userId) &&
                    ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) || (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                .Select(a => new ActivityDto
                {
                    ActivityName = a.Name
                }).Count();
        }

        /// <summary>
        /// Returns the name and amount of each matching deal, in board order and then deal order,
        /// under the same scope and window rules as GetDealsCount.
        /// </summary>
        private List<PipelineDealDto> GetFilteredDeals(IEnumerable<Board> boards, DateTime startDate, DateTime endDate, List<Guid>? teamIds, Guid? userId)
        {
            if (teamIds == null && userId == null)
            {
                // For "All" option, no team or user filtering needed
                return boards
                    .SelectMany(b => b.Deals)
                    .Where(d => (d.CreatedAt >= startDate && d.CreatedAt <= endDate) || (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate))
                    .Select(d => new PipelineDealDto
                    {
                        DealName = d.Name,
                        Amount = d.Amount
                    }).ToList();
            }

            // Apply filtering based on team or user
            return boards
                .SelectMany(b => b.Deals)
                .Where(d =>
                    (teamIds != null && d.DealTeams.Any(dt => teamIds.Contains(dt.TeamId)) || d.DealUsers.Any(du => du.UserId == userId)) &&
                    ((d.CreatedAt >= startDate && d.CreatedAt <= endDate) || (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate)))
                .Select(d => new PipelineDealDto
                {
                    DealName = d.Name,
                    Amount = d.Amount
                }).ToList();
        }

        /// <summary>
        /// Returns the name of each matching activity under the same rules as GetActivitiesCount,
        /// so in the scoped branch only activities linked to userId are listed.
        /// </summary>
        private List<ActivityDto> GetFilteredActivities(IEnumerable<Board> boards, DateTime startDate, DateTime endDate, List<Guid>? teamIds, Guid? userId)
        {
            if (teamIds == null && userId == null)
            {
                // For "All" option, no team or user filtering needed
                return boards
                    .SelectMany(b => b.Deals)
                    .SelectMany(d => d.Activities)
                    .Where(a => (a.CreatedAt >= startDate && a.CreatedAt <= endDate) || (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate))
                    .Select(a => new ActivityDto
                    {
                        ActivityName = a.Name
                    }).ToList();
            }

            // Apply filtering based on user 
            return boards
                .SelectMany(b => b.Deals)
                .SelectMany(d => d.Activities)
                .Where(a => a.ActivityUsers.Any(du => du.UserId == userId) &&
                    ((a.CreatedAt >= startDate && a.CreatedAt <= endDate) || (a.UpdatedAt >= startDate && a.UpdatedAt <= endDate)))
                .Select(a => new ActivityDto
                {
                    ActivityName = a.Name
                }).ToList();
        }

        /// <summary>
        /// Keeps a pipeline if it, any deal on its boards, any direct child, or any deal on a
        /// child's boards falls in the window. Children of children are not examined, so activity
        /// on a grandchild alone does not keep the top pipeline.
        /// </summary>
        private List<Pipeline> FilterPipelinesForAll(List<Pipeline> pipelines, DateTime startDate, DateTime endDate)
        {
            // For "All" option 
            return pipelines
                .Where(p =>
                    (p.CreatedAt >= startDate && p.CreatedAt <= endDate) ||
                    (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate) ||
                    HasDealsWithinDateRange(p.Boards, startDate, endDate) ||
                    p.Children.Any(child =>
                        (child.CreatedAt >= startDate && child.CreatedAt <= endDate) ||
                        (child.UpdatedAt >= startDate && child.UpdatedAt <= endDate) ||
                        HasDealsWithinDateRange(child.Boards, startDate, endDate)))
                .ToList();
        }

        /// <summary>
        /// A pipeline is kept in three cases: its own timestamps are in range and it is linked to
        /// one of userTeamIds or to authUserId; a direct child is so linked and has an in-range
        /// deal linked to those teams or that user; or its own boards hold such a deal. The last
        /// case does not need the pipeline itself to be linked. An in-range, linked pipeline is
        /// also kept even when it has no deals at all.
        /// </summary>
        private List<Pipeline> FilterPipelinesForTeam(List<Pipeline> pipelines, Guid authUserId, List<Guid> userTeamIds, DateTime startDate, DateTime endDate)
        {
            // For "Team" option: show pipelines where any of the user's teams is attached, or where they are involved in a deal
            return pipelines
                .Where(p =>
                    (((p.CreatedAt >= startDate && p.CreatedAt <= endDate) ||
                      (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)) &&
                     (p.PipelineTeams.Any(pt => userTeamIds.Contains(pt.TeamId)) || p.PipelineUsers.Any(pu => pu.UserId == authUserId))) ||
                    p.Children.Any(child =>
                        (child.PipelineTeams.Any(pt => userTeamIds.Contains(pt.TeamId)) || child.PipelineUsers.Any(pu => pu.UserId == authUserId)) &&
                        HasDealsWithinDateRange(child.Boards, startDate, endDate, userTeamIds, authUserId)) ||
                    HasDealsWithinDateRange(p.Boards, startDate, endDate, userTeamIds, authUserId))
                .ToList();
        }

        /// <summary>
        /// Same shape as the team filter but with user links only. Passing null teamIds makes
        /// HasDealsWithinDateRange test deal users alone.
        /// </summary>
        private List<Pipeline> FilterPipelinesForSelf(List<Pipeline> pipelines, Guid authUserId, DateTime startDate, DateTime endDate)
        {
            // For "Self" option: show pipelines where the user is involved in a deal
            return pipelines
                .Where(p =>
                    (((p.CreatedAt >= startDate && p.CreatedAt <= endDate) ||
                      (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)) && p.PipelineUsers.Any(pu => pu.UserId == authUserId)) ||
                    p.Children.Any(child =>
                        child.PipelineUsers.Any(pu => pu.UserId == authUserId) &&
                        HasDealsWithinDateRange(child.Boards, startDate, endDate, null, authUserId)) ||
                    HasDealsWithinDateRange(p.Boards, startDate, endDate, null, authUserId))
                .ToList();
        }

        // Helper method to check if there are deals within the date range
        private bool HasDealsWithinDateRange(IEnumerable<Board> boards, DateTime startDate, DateTime endDate, List<Guid>? teamIds = null, Guid? userId = null)
        {
            // With both filters null, any in-range deal qualifies. Otherwise each filter is tested
            // only when it is non-null, and a deal needs a team or user hit plus the window. Any
            // stops at the first qualifying deal, so the boards are not fully scanned once a match
            // is found.
            return boards.Any(b => b.Deals.Any(d =>
                ((teamIds == null && userId == null) ||
                 (teamIds != null && d.DealTeams.Any(dt => teamIds.Contains(dt.TeamId))) ||
                 (userId != null && d.DealUsers.Any(du => du.UserId == userId))) &&
                ((d.CreatedAt >= startDate && d.CreatedAt <= endDate) || (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate))));
        }
    }
}
