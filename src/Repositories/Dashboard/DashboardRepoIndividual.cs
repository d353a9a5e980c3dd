/*
 * Computes per-deal extremes, state counts, averages and monthly revenue for DashboardRepo from
 * in-memory DealTeam and DealUser links. Each method evaluates the team side and the user side
 * separately, then merges: extremes take the better of the two side winners, averages pool both
 * sides' minute values, and revenue adds the sides month by month. Durations are minutes between
 * TicketCreatedAt, TicketClosedAt and FirstResponseTime; where a side filters only on the later
 * timestamp, a missing TicketCreatedAt throws InvalidOperationException from .Value.
 */
using obnora.DTO.Dashboard;
using obnora.Models;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// Returns the deal with the longest closed-minus-created span, or null when neither side
        /// has one. The team side needs both dates, the user side only TicketClosedAt, so a closed
        /// user deal without TicketCreatedAt throws. On equal spans the team candidate wins, since
        /// OrderByDescending is stable and it is listed first.
        /// </summary>
        private async Task<DealStatsDto> LongestResolutionTicket(List<DealTeam> TeamId, List<DealUser> UserId)
        {
            var teamTickets = TeamId
            .Select(query => query.Deal)
            .Where(ticket =>
                ticket.TicketCreatedAt.HasValue &&
                ticket.TicketClosedAt.HasValue)
            .Select(ticket => new
            {
                TicketId = ticket.Id,
                TicketName = ticket.Name,
                MinutesLaps = (ticket.TicketClosedAt.Value - ticket.TicketCreatedAt.Value).TotalMinutes
            })
            .OrderByDescending(t => t.MinutesLaps)
            .FirstOrDefault();

            // Case 2: UserId is not null
            var userTickets = UserId
                .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt.HasValue) // ✅ only include tickets that are closed
                .Select(ticket => new
                {
                    TicketId = ticket.Id,
                    TicketName = ticket.Name,
                    MinutesLaps = (ticket.TicketClosedAt.Value - ticket.TicketCreatedAt.Value).TotalMinutes
                })
                .OrderByDescending(t => t.MinutesLaps)
                .FirstOrDefault();

            // Merge results and pick max
            var merged = new[] { teamTickets, userTickets }
                .Where(x => x != null)
                .OrderByDescending(x => x!.MinutesLaps)
                .FirstOrDefault();

            if (merged == null)
                return null;

            var res = new DealStatsDto
            {
                Id = merged.TicketId,
                Name = merged.TicketName.ToString()
            };

            return res;
        }

        /// <summary>
        /// Mirrors LongestResolutionTicket with ascending order and both dates required on both
        /// sides; team [30, 10] and user [20] return the team deal of 10 minutes.
        /// </summary>
        private async Task<DealStatsDto> ShortestResolutionTicket(List<DealTeam> TeamId, List<DealUser> UserId)
        {
            var teamTickets = TeamId
            .Select(query => query.Deal)
            .Where(ticket =>
                ticket.TicketCreatedAt.HasValue &&
                ticket.TicketClosedAt.HasValue)
            .Select(ticket => new
            {
                TicketId = ticket.Id,
                TicketName = ticket.Name,
                MinutesLaps = (ticket.TicketClosedAt.Value - ticket.TicketCreatedAt.Value).TotalMinutes
            })
            .OrderBy(t => t.MinutesLaps) // 🔹 smallest duration first
            .FirstOrDefault();

            var userTickets = UserId
                .Select(query => query.Deal)
                .Where(ticket =>
                  ticket.TicketCreatedAt.HasValue &&
                  ticket.TicketClosedAt.HasValue)
                .Select(ticket => new
                {
                    TicketId = ticket.Id,
                    TicketName = ticket.Name,
                    MinutesLaps = (ticket.TicketClosedAt.Value - ticket.TicketCreatedAt.Value).TotalMinutes
                })
                .OrderBy(t => t.MinutesLaps) // 🔹 smallest duration first
                .FirstOrDefault();

            // Merge results and pick min
            var merged = new[] { teamTickets, userTickets }
                .Where(x => x != null)
                .OrderBy(x => x!.MinutesLaps)
                .FirstOrDefault();

            if (merged == null)
                return null;

            var res = new DealStatsDto
            {
                Id = merged.TicketId,
                Name = merged.TicketName.ToString()
            };

            return res;
        }

        /// <summary>
        /// Smallest FirstResponseTime minus TicketCreatedAt among responded deals; a response
        /// stamped before creation gives negative minutes and sorts first. Null when neither side
        /// has a responded deal.
        /// </summary>
        private async Task<DealStatsDto> QuickestFirstResponseTicket(List<DealTeam> TeamId, List<DealUser> UserId)
        {
            var teamTickets = TeamId
             .Select(query => query.Deal)
             .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue)
             .Select(ticket => new
             {
                 TicketId = ticket.Id,
                 TicketName = ticket.Name,
                 MinutesLaps = (ticket.FirstResponseTime.Value - ticket.TicketCreatedAt.Value).TotalMinutes
             })
             .OrderBy(t => t.MinutesLaps) // 🔹 smallest duration first
             .FirstOrDefault();

            // Case 2: UserId is not null
            var userTickets = UserId
                .Select(query => query.Deal)
                .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue)
                .Select(ticket => new
                {
                    TicketId = ticket.Id,
                    TicketName = ticket.Name,
                    MinutesLaps = (ticket.FirstResponseTime.Value - ticket.TicketCreatedAt.Value).TotalMinutes,
                })
                .OrderBy(t => t.MinutesLaps) // 🔹 smallest duration first
                .FirstOrDefault();

            // Merge results and pick min
            var merged = new[] { teamTickets, userTickets }
                .Where(x => x != null)
                .OrderBy(x => x!.MinutesLaps)
                .FirstOrDefault();

            if (merged == null)
                return null;

            var res = new DealStatsDto
            {
                Id = merged.TicketId,
                Name = merged.TicketName.ToString()
            };

            return res;
        }

        /// <summary>
        /// Largest first-response span, with the same filters and team-first tie rule as
        /// QuickestFirstResponseTicket.
        /// </summary>
        private async Task<DealStatsDto> SlowestFirstResponseTicket(List<DealTeam> TeamId, List<DealUser> UserId)
        {
            var teamTickets = TeamId
            .Select(query => query.Deal)
            .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue)
            .Select(ticket => new
            {
                TicketId = ticket.Id,
                TicketName = ticket.Name,
                MinutesLaps = (ticket.FirstResponseTime.Value - ticket.TicketCreatedAt.Value).TotalMinutes
            })
            .OrderByDescending(t => t.MinutesLaps) // 🔹 largest duration first
            .FirstOrDefault();

            // Case 2: UserId is not null
            var userTickets = UserId
                .Select(query => query.Deal)
                .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue)
                .Select(ticket => new
                {
                    TicketId = ticket.Id,
                    TicketName = ticket.Name,
                    MinutesLaps = (ticket.FirstResponseTime.Value - ticket.TicketCreatedAt.Value).TotalMinutes
                })
                .OrderByDescending(t => t.MinutesLaps) // 🔹 largest duration first
                .FirstOrDefault();

            // Merge results and pick max
            var merged = new[] { teamTickets, userTickets }
                .Where(x => x != null)
                .OrderByDescending(x => x!.MinutesLaps)
                .FirstOrDefault();

            if (merged == null)
                return null;

            var res = new DealStatsDto
            {
                Id = merged.TicketId,
                Name = merged.TicketName.ToString()
            };

            return res;
        }

        /// <summary>
        /// Groups deals by board id, turns each group into a row list of its in-range deals, and
        /// keeps a list when any row's board name is one of the eight listed states. Groups with no
        /// in-range deals become empty lists and are dropped; team and user lists for the same
        /// board stay separate rather than merged. CreatedAt uses DateTime?.ToString, so its format
        /// follows the current culture.
        /// </summary>
        private async Task<List<List<SingleStageStatsDto>>> TicketStageChange(List<DealTeam> TeamId, List<DealUser> UserId, DateTime? from, DateTime? to)
        {
            var query = TeamId
                .Select(query => query.Deal);

            var teamGroups = query
                .GroupBy(query => query.Board.Id.ToString())
                .Select(group => group
                    .Where(board => board.CreatedAt >= from && board.CreatedAt <= to)
                .Select(board => new SingleStageStatsDto
                {
                    Id = board.Board.Id.ToString(),
                    Name = board.Board.Name,
                    CreatedAt = board.CreatedAt.ToString()
                })
                .ToList())
                .ToList();

            var query2 = UserId
                .Select(query => query.Deal);

            var userGroups = query2
                .GroupBy(query => query.Board.Id.ToString())
                .Select(group => group
                    .Where(board => board.CreatedAt >= from && board.CreatedAt <= to)
                .Select(board => new SingleStageStatsDto
                {
                    Id = board.Board.Id.ToString(),
                    Name = board.Board.Name,
                    CreatedAt = board.CreatedAt.ToString()
                })
                .ToList())
                .ToList();

            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // Filter the key name
            var filteredList = mergedGroups
                .Where(s => s.Any(x => x.Name == "Pending" || x.Name == "New" || x.Name == "Assigned" || x.Name == "In Progress" || x.Name == "Waiting on Customer" || x.Name == "Waiting on Third Party" || x.Name == "Escalated" || x.Name == "On Hold"))
                .ToList();

            return filteredList;
        }

        /// <summary>
        /// Counts in-range deals per pipeline name, keeps only the eight state names, and adds the
        /// team and user counts under each name.
        /// </summary>
        private async Task<List<DealUserStatsDto>> TicketUserHandleStats(List<DealTeam> TeamId, List<DealUser> UserId, DateTime? from, DateTime? to)
        {
            var query = TeamId
                .Select(query => query.Deal);

            var teamGroups = query
                .GroupBy(
                    d => d?.Board?.Pipeline?.Name,
                    d => d
                )
                .Select(group => new
                {
                    Key = group.Key!,
                    Count = (group.Where(query => query.TicketCreatedAt >= from && query.TicketCreatedAt <= to)).Count()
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
                    Count = (group.Where(query => query.TicketCreatedAt >= from && query.TicketCreatedAt <= to)).Count()
                })
                .ToList();
            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // Filter the key name
            var filteredList = mergedGroups
                .Where(s => s.Key == "Pending" || s.Key == "New" || s.Key == "Assigned" || s.Key == "In Progress" || s.Key == "Waiting on Customer" || s.Key == "Waiting on Third Party" || s.Key == "Escalated" || s.Key == "On Hold")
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
        /// The returned double? is never null: with no durations DefaultIfEmpty yields 0, and
        /// durations [30, 90] average to 60. The user side filters only on TicketClosedAt, so a
        /// missing TicketCreatedAt there throws.
        /// </summary>
        private async Task<double?> AverageResolutionTime(List<DealTeam> TeamId, List<DealUser> UserId)
        {
            var claculateTeam = TeamId
            .Select(query => query.Deal)
            .Where(ticket => ticket.TicketCreatedAt.HasValue && ticket.TicketClosedAt.HasValue)
            .Select(ticket => (ticket.TicketClosedAt.Value - ticket.TicketCreatedAt!.Value).TotalMinutes)
            .ToList();

            var calculateUser = UserId
                .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt.HasValue) // ✅ only include tickets that are closed
                .Select(ticket => (ticket.TicketClosedAt.Value - ticket.TicketCreatedAt!.Value).TotalMinutes)
                .ToList();

            var claculate = claculateTeam.Concat(calculateUser).ToList();

            var avg = claculate.DefaultIfEmpty(0).Average();

            return avg;
        }

        /// <summary>
        /// The team side requires IsResponded and the user side does not, so user deals with a
        /// FirstResponseTime but IsResponded false are included. Empty input averages to 0.
        /// </summary>
        private async Task<double?> AverageFirstResponseTime(List<DealTeam> TeamId, List<DealUser> UserId)
        {
            var calculateTeam = TeamId
            .Select(query => query.Deal)
            .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue)
            .Select(ticket => (ticket.FirstResponseTime!.Value - ticket.TicketCreatedAt!.Value).TotalMinutes)
            .ToList();

            // Case 2: UserId is not null
            var calcualteUser = UserId
                .Select(query => query.Deal)
                .Where(ticket => ticket.FirstResponseTime.HasValue)
                .Select(ticket => (ticket.FirstResponseTime!.Value - ticket.TicketCreatedAt!.Value).TotalMinutes)
                .ToList();

            var calculate = calculateTeam.Concat(calcualteUser).ToList();

            var avg = calculate.DefaultIfEmpty(0).Average();

            return avg;
        }

        /// <summary>
        /// Public, unlike the other methods shown. Sums Amount per calendar month of CreatedAt for
        /// the given year on each side; a deal with an Amount but no CreatedAt throws from .Value.
        /// </summary>
        public async Task<RevenueResponseDto> CalculateTeamAndUserRevenue(AverageOrTotal Type, int year, List<DealTeam> TeamId, List<DealUser> UserId)
        {
            var claculateTeam = TeamId
            .Select(query => query.Deal)
             .Where(deal => deal.Amount.HasValue)
             .Where(deal => deal.CreatedAt.Value.Year == year)
             .GroupBy(deal => deal.CreatedAt!.Value.Month)
             .OrderBy(group => group.Key)
             .Select(group => new RevenueResult
             {
                 Month = group.Key,
                 Amount = group.Sum(deal => deal.Amount ?? 0)
             })
             .ToList();

            var calculateUser = UserId
                .Select(query => query.Deal)
                .Where(deal => deal.Amount.HasValue)
                .Where(deal => deal.CreatedAt.Value.Year == year)
                .GroupBy(deal => deal.CreatedAt!.Value.Month)
                .OrderBy(group => group.Key)
                .Select(group => new RevenueResult
                {
                    Month = group.Key,
                    Amount = group.Sum(deal => deal.Amount ?? 0)
                })
                .ToList();

            // Ensure all 12 months exist, default Amount = 0
            var claculateUserRes = Enumerable.Range(1, 12)
                .Select(m =>
                {
                    // Padding to months 1 to 12 in order means index i holds month i + 1 in both
                    // padded lists, which the index-wise addition below relies on.
                    var existing = claculateTeam.FirstOrDefault(x => x.Month == m);
                    return new RevenueResult
                    {
                        Month = m,
                        Amount = existing?.Amount ?? 0
                    };
                })
                .ToList();

            var calculateUserRes = Enumerable.Range(1, 12)
                .Select(m =>
                {
                    var existing = calculateUser.FirstOrDefault(x => x.Month == m);
                    return new RevenueResult
                    {
                        Month = m,
                        Amount = existing?.Amount ?? 0
                    };
                })
                .ToList();

            // Adds the sides by position: team January 100 and user January 50 give 150.
            var combined = claculateUserRes
                .Select((t, i) => new RevenueResult
                {
                    Month = t.Month,
                    Amount = t.Amount + calculateUserRes[i].Amount
                })
                .ToList();

            var totalAmount = combined.Sum(x => x.Amount);
            // Always divides by 12, even when only some months have data: a total of 180 gives 15.
            var averageAmount = totalAmount / 12.0;

            var result = new RevenueResponseDto
            {
                Revenue = combined,
                TotalAmount = totalAmount,
                AverageAmount = averageAmount
            };

            return result;
        }
    }
}
