/*
 * Produces lead-stage row lists, a tally of today's deals and per-board value totals for
 * DashboardRepo from in-memory DealTeam and DealUser links. Like the other parts, each method
 * handles team links and user links separately and then either concatenates the results or
 * regroups them by name. GetDealsClosedToday is the only synchronous method here.
 */
using obnora.DTO.Dashboard;
using obnora.Models;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// The team side keeps only deals linked to some team whose Channel is emailResponse; user
        /// deals are not filtered that way. Deals are grouped by pipeline id into row lists of
        /// in-range deals, and a list survives when its pipeline name is one of the seven lead
        /// stages; empty lists are dropped and team and user lists for one pipeline stay separate.
        /// </summary>
        private async Task<List<List<SingleStageStatsDto>>> LeadStageRating(List<DealUser> UserId, List<DealTeam> TeamId, DateTime? from, DateTime? to)
        {
            var query = TeamId
                .Select(query => query.Deal)
                .Where(query => query.DealTeams.Any(query => query.Team.Channel == "emailResponse"));

            var teamGroups = query
                .GroupBy(query => query.Board.Pipeline.Id.ToString())
                .Select(group => group
                    .Where(query => query.CreatedAt >= from && query.CreatedAt <= to)
                .Select(query => new SingleStageStatsDto
                {
                    Id = query.Board.Pipeline.Id.ToString(),
                    Name = query.Board.Pipeline.Name,
                    CreatedAt = query.CreatedAt.ToString()
                })
                .ToList())
                .ToList();

            var query2 = UserId
                .Select(query => query.Deal);

            var userGroups = query2
                .GroupBy(query => query.Board.Pipeline.Id.ToString())
                .Select(group => group
                    .Where(query => query.CreatedAt >= from && query.CreatedAt <= to)
                .Select(query => new SingleStageStatsDto
                {
                    Id = query.Board.Pipeline.Id.ToString(),
                    Name = query.Board.Pipeline.Name,
                    CreatedAt = query.CreatedAt.ToString()
                })
                .ToList())
                .ToList();

            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // Filter the key name
            var filteredList = mergedGroups
                .Where(s => s.Any(x => x.Name == "New" || x.Name == "Contacted" || x.Name == "Qualified" || x.Name == "Proposal Sent" || x.Name == "Negotiation" || x.Name == "Closed Won" || x.Name == "Closed Lost"))
                .ToList();

            return filteredList;
        }

        /// <summary>
        /// User-only version of LeadStageRating, without the channel filter.
        /// </summary>
        private async Task<List<List<SingleStageStatsDto>>> LeadStageRatingAdmin(List<DealUser> UserId, DateTime? from, DateTime? to)
        {
            var query2 = UserId
                .Select(query => query.Deal);

            var userGroups = query2
                .GroupBy(query => query.Board.Pipeline.Id.ToString())
                .Select(group => group
                    .Where(query => query.CreatedAt >= from && query.CreatedAt <= to)
                .Select(query => new SingleStageStatsDto
                {
                    Id = query.Board.Pipeline.Id.ToString(),
                    Name = query.Board.Pipeline.Name,
                    CreatedAt = query.CreatedAt.ToString()
                })
                .ToList())
                .ToList();

            var mergedGroups = userGroups.ToList();

            // Filter the key name
            var filteredList = mergedGroups
                  .Where(s => s.Any(x => x.Name == "New" || x.Name == "Contacted" || x.Name == "Qualified" || x.Name == "Proposal Sent" || x.Name == "Negotiation" || x.Name == "Closed Won" || x.Name == "Closed Lost"))
                .ToList();

            return filteredList;
        }

        /// <summary>
        /// Selects deals whose CreatedAt date equals today's UTC date, comparing CreatedAt as
        /// stored without conversion. Deals from both sides are counted per name, so two deals
        /// named X give one entry with count 2.
        /// </summary>
        private DashboardTeamStatsDto GetDealsClosedToday(List<DealTeam> TeamId, List<DealUser> UserId)
        {
            var today = DateTime.UtcNow.Date;

            var query = TeamId
                .Select(query => query.Deal);

            // ✅ Apply filters in LINQ to Objects
            var filteredDeals1 = query;

            var avgMinutes = filteredDeals1
                     .Where(query => query.CreatedAt != null && query.CreatedAt!.Value.Date == today)
                     .ToList() ?? new List<Deal>();

            // ✅ Apply filters in LINQ to Objects
            var filteredDeals2 = UserId
                .Select(query => query.Deal);

            var avgMinutes2 = filteredDeals2
                     .Where(query => query.CreatedAt != null && query.CreatedAt!.Value.Date == today)
                     .ToList() ?? new List<Deal>();

            var res = avgMinutes.Concat(avgMinutes2).ToList();

            var finalRes = new DashboardTeamStatsDto
            {
                Name = "Closing and Not Closing Deals Today",
                Deals = res.GroupBy(x => x.Name)
           .Select(g => new DealStatsDto
           {
               Name = g.Key,
               count = g.Count()
           })
           .ToList()
            };


            return finalRes;
        }

        /// <summary>
        /// Per pipeline and board, sums Amount (null as 0) over in-range deals and truncates each
        /// side's sum to int before the sides are added: team board B 100.7 and user board B 50.9
        /// give 100 + 50 = 150.
        /// </summary>
        private async Task<List<DealTeamStatsDto>> LeadTotalValuePerStage(List<DealTeam> TeamId, List<DealUser> UserId, DateTime? from, DateTime? to)
        {
            var query = TeamId
                .Select(query => query.Deal)
                .Where(d => d.CreatedAt >= from && d.CreatedAt <= to);

            var teamGroups = query
                .GroupBy(
                    d => d.Board.Pipeline.Name,
                    d => d
                )
                .Select(group => new
                {
                    Name = group.Key,
                    Id = Guid.NewGuid(),
                    Deals = group
                    .GroupBy(
                          d => d.Board.Name, // 🔹 inner grouping, but still finalizes per pipeline
                          d => d.Amount ?? 0,
                          (boardName, amounts) => new DealStatsDto
                          {
                              Name = boardName,
                              count = (int)amounts.Sum() // sum inside each board
                          }
                      )
                    .ToList()
                })
                .ToList();

            var query2 = UserId
                .Select(query => query.Deal)
                 .Where(d => d.CreatedAt >= from && d.CreatedAt <= to);

            var userGroups = query2
                .GroupBy(
                    d => d.Board.Pipeline.Name,
                    d => d
                )
                .Select(group => new
                {
                    Name = group.Key,
                    Id = Guid.NewGuid(),
                    Deals = group
                    .GroupBy(
                          d => d.Board.Name, // 🔹 inner grouping, but still finalizes per pipeline
                          d => d.Amount ?? 0,
                          (boardName, amounts) => new DealStatsDto
                          {
                              Name = boardName,
                              count = (int)amounts.Sum() // sum inside each board
                          }
                      )
                    .ToList()
                })
                .ToList();
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // Regroups by pipeline name and adds board totals from both sides, unlike the
            // sentiment merges that keep the first entry.
            var finalRes = mergedGroups.GroupBy(x => new { x.Name })
           .Select(g => new DealTeamStatsDto
           {
               Name = g.Key.Name,
               Deals = g.SelectMany(x => x.Deals)   // combine all deals
                   .GroupBy(d => d.Name)
                   .Select(d => new DealStatsDto
                   {
                       Name = d.Key,
                       count = d.Sum(x => x.count)
                   })
                   .ToList()
           })
           .ToList();

            return finalRes;
        }
    }
}
