/*
 * Builds lead-pipeline counts and a stage-by-month grid for DashboardRepo from in-memory DealTeam
 * and DealUser links. A deal's stage is its board's pipeline name, matched against seven fixed
 * names: New, Contacted, Qualified, Proposal Sent, Negotiation, Closed Won and Closed Lost. The
 * Admin variant reads only user links.
 */
using obnora.DTO.Dashboard;
using obnora.Models;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// Counts deals with CreatedAt in range per pipeline name, keeps the seven lead stage
        /// names, and adds team and user counts; a listed stage whose deals are all out of range
        /// still appears with 0.
        /// </summary>
        private async Task<List<DealUserStatsDto>> LeadUserRatingsStats(List<DealTeam> DealTeam, List<DealUser> UserId, DateTime? from, DateTime? to)
        {
            var query = DealTeam
            .Select(query => query.Deal);

            var teamGroups = query
                .GroupBy(
                    d => d?.Board?.Pipeline?.Name,
                    d => d
                )
                .Select(group => new
                {
                    Key = group.Key!,
                    Count = (group.Where(query => query.CreatedAt >= from && query.CreatedAt <= to)).Count()
                })
                .ToList();

            var query2 = UserId
                .Select(query => query.Deal);

            // Group by stage name
            var userGroups = query2
                .GroupBy(d => d?.Board?.Pipeline?.Name,
                    d => d)
                .Select(group => new
                {
                    Key = group.Key!,
                    Count = (group.Where(query => query.CreatedAt >= from && query.CreatedAt <= to)).Count()
                })
                .ToList();
            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // Filter the key name
            var filteredList = mergedGroups
                .Where(s => s.Key == "New" || s.Key == "Contacted" || s.Key == "Qualified" || s.Key == "Proposal Sent" || s.Key == "Negotiation" || s.Key == "Closed Won" || s.Key == "Closed Lost")
                .ToList();

            var finalRes = filteredList
                .GroupBy(x => x.Key)
                .Select(g => new DealUserStatsDto
                {
                    Name = g.Key,
                    Count = g.Sum(x => x.Count)   // total across ALL lists
                })
                .ToList();

            return finalRes;
        }

        /// <summary>
        /// Same count as LeadUserRatingsStats over user links only, so the final regroup has one
        /// entry per name and sums a single count.
        /// </summary>
        private async Task<List<DealUserStatsDto>> LeadUserRatingsStatsAdmin(List<DealUser> DealUser, DateTime? from, DateTime? to)
        {
            var query = DealUser
            .Select(query => query.Deal);

            // Group by stage name
            var userGroups = query
                .GroupBy(d => d?.Board?.Pipeline?.Name,
                    d => d)
                .Select(group => new
                {
                    Key = group.Key!,
                    Count = (group.Where(query => query.CreatedAt >= from && query.CreatedAt <= to)).Count()
                })
                .ToList();

            // Filter the key name
            var filteredList = userGroups
                .Where(s => s.Key == "New" || s.Key == "Contacted" || s.Key == "Qualified" || s.Key == "Proposal Sent" || s.Key == "Negotiation" || s.Key == "Closed Won" || s.Key == "Closed Lost")
                .ToList();

            var finalRes = filteredList
                .GroupBy(x => x.Key)
                .Select(g => new DealUserStatsDto
                {
                    Name = g.Key,
                    Count = g.Sum(x => x.Count)   // total across ALL lists
                })
                .ToList();

            return finalRes;
        }

        /// <summary>
        /// Returns seven rows in the order of the stages array, each with twelve
        /// PipelineDealStatsDto cells for months 1 to 12, empty cells included with zero amount and
        /// count. A null year keeps every deal; deals without CreatedAt then get Month 0 and fall
        /// outside every cell.
        /// </summary>
        private async Task<List<List<PipelineDealStatsDto>>> CalculateTeamAndUserPipelineDealStats(List<DealUser> UserId, List<DealTeam> TeamId, int? year)
        {
            // Query for teams
            var teamQuery = TeamId
                .Select(dt => dt.Deal);

            // Query for users
            var userQuery = UserId
                .Select(du => du.Deal);

            // Materialize deals and compute month in-memory (team)
            var teamDeals = teamQuery.ToList();
            var teamProjected = teamDeals.Select(d => new
            {
                Stage = d.Board.Pipeline.Name,
                Month = d.CreatedAt.HasValue ? d.CreatedAt.Value.Month : 0,
                DealName = d.Name,
                DealAmount = d.Amount ?? 0,
                DealCreatedAt = d.CreatedAt
            }).Where(x => (year == null || x.DealCreatedAt?.Year == year))
              .ToList();

            // Materialize deals and compute month in-memory (user)
            var userDeals = userQuery.ToList();
            var userProjected = userDeals.Select(d => new
            {
                Stage = d.Board.Pipeline.Name,
                Month = d.CreatedAt.HasValue ? d.CreatedAt.Value.Month : 0,
                DealName = d.Name,
                DealAmount = d.Amount ?? 0,
                DealCreatedAt = d.CreatedAt
            }).Where(x => (year == null || x.DealCreatedAt?.Year == year))
               .ToList();

            // Combine
            var merged = teamProjected
                .Concat(userProjected)
                .ToList();

            // Fixed stages
            var stages = new[] { "New", "Contacted", "Qualified", "Proposal Sent", "Negotiation", "Closed Won", "Closed Lost" };

            // Build final result per stage and month
            var result = stages.Select(stage =>
            {
                // Each cell rescans the merged list, so the grid makes 84 passes over it. Deals
                // are listed once per distinct name with only Name set, while TotalDealCount
                // counts every matching deal: two deals both named X give one entry and a count of
                // 2.
                var row = Enumerable.Range(1, 12).Select(month =>
                {
                    var matching = merged.Where(d => d.Stage == stage && d.Month == month);
                    return new PipelineDealStatsDto
                    {
                        Id = Guid.Empty,
                        Month = month,
                        Stage = stage,
                        Amount = matching.Sum(d => d.DealAmount),
                        TotalDealCount = matching.Count(),
                        Deals = matching.GroupBy(x => x.DealName)
                                .Select(x => new DealStatsDto
                                {
                                    Name = x.Key
                                }).ToList()
                    };
                }).ToList();
                return row;
            }).ToList();

            return result;
        }
    }
}
