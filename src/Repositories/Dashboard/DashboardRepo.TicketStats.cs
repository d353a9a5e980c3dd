/*
 * Computes ticket dashboard figures for DashboardRepo. Apart from CalculateTeamPipelineDeal, which
 * builds an Entity Framework query over dbContext, every method works in memory on lists of
 * DealTeam and DealUser links, following each link's Deal and its Board, Pipeline, DealTeams and
 * DealPrediction navigation properties, so those must be non-null when the methods run. Most
 * methods run the same steps twice, once over team links and once over user links, then
 * concatenate and regroup by name; whether matching groups are summed, averaged or reduced to
 * their first entry differs per method. Only CalculateTeamPipelineDeal and
 * TicketUserPerformanceStats await anything; the others finish synchronously.
 */
using obnora.DTO.Dashboard;
using obnora.Models;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// The LINQ below stays an IQueryable until ToListAsync, so each optional Where is added to
        /// the SQL rather than applied in memory.
        /// </summary>
        private async Task<List<DealsWithPipelinesDto>> CalculateTeamPipelineDeal(List<Guid>? TeamIds, List<string>? pipelineIds, DateTime? from, DateTime? to)
        {

            // Each from/where pair acts as an inner join, so a deal with no DealTeams row, or on a
            // board outside any pipeline, never appears, and a deal linked to two teams appears as
            // two rows.
            var filters = from p in dbContext.Pipelines
                          from b in dbContext.Boards
                          where b.PipelineId == p.Id
                          from d in dbContext.Deals
                          where d.PublicBoardId == b.Id
                          from dt in dbContext.DealTeams
                          where dt.DealId == d.Id
                          select new
                          {
                              d.Id,
                              PipelineName = p.Name,
                              PipelineId = p.Id,
                              Amount = d.Amount,
                              TicketCreatedDate = d.TicketCreatedAt,
                              CreatedAt = d.CreatedAt,
                              TeamId = dt.TeamId,
                              TicketClosedAt = d.TicketClosedAt,
                              FirstResponseTime = d.FirstResponseTime,
                              IsResponded = d.IsResponded,
                              DealName = d.Name,
                              IsWin = d.IsWin
                          };

            // Optional filter: pipelines
            if (pipelineIds != null && pipelineIds.Any())
            {
                // Guid.Parse throws FormatException on any id that is not a GUID, which aborts the
                // call before the query is sent.
                var resolvedPipelineIds = pipelineIds
                .Select(id => Guid.Parse(id))
                .ToList();

                filters = filters.Where(query =>
                    resolvedPipelineIds.Contains(query.PipelineId));
            }

            if (TeamIds != null && TeamIds.Any())
            {

                // Contains on an in-memory list becomes an SQL IN clause; a null or empty list
                // skips this filter and keeps every team.
                filters = filters.Where(query =>
                    TeamIds.Contains(query.TeamId));
            }

            // Optional filter: created date range
            if (from.HasValue && to.HasValue)
            {
                // Both bounds are inclusive and the filter is added only when both are given; a
                // single bound is ignored rather than applied alone.
                filters = filters.Where(query =>
                    query.CreatedAt >= from &&
                    query.CreatedAt <= to);
            }

            // Amount sums distinct (Id, Amount) pairs, so deal A worth 100 linked to teams T1 and
            // T2 contributes 100 once, and a null sum becomes 0. totalDealCount counts won rows
            // directly, so the same deal, if won, adds 2. Deals groups won rows by Id and keeps
            // the first, listing A once.
            var data = await filters.GroupBy(x => new
            {
                x.PipelineId,
                x.PipelineName
            }).Select(group => new DealsWithPipelinesDto
            {
                pipelineName = group.Key.PipelineName,
                Deals = group
                .Where(d => d.IsWin == true)
                .Select(d => new DealStatsDto
                {
                    Id = d.Id,
                    Name = d.DealName
                }).GroupBy(query => query.Id).Select(x => x.First()).ToList(),
                Amount = group.Select(x => new { x.Id, x.Amount }).Distinct().Sum(x => x.Amount) ?? 0,
                totalDealCount = group
                .Where(d => d.IsWin == true).Count()
            }
            ).AsNoTracking().ToListAsync();

            return data;
        }

        /// <summary>
        /// Builds pipeline-to-board counts from both link lists in memory. The date filter sits
        /// inside the stage grouping, so a pipeline with no deals in range still appears with an
        /// empty Stages list; when from or to is null, the lifted DateTime? comparisons are false
        /// and every Stages list is empty. Ids are fresh random GUIDs on each call.
        /// </summary>
        private async Task<List<PipelineStatsDto>> TicketPipelineStats(List<DealUser> UserId, List<DealTeam> TeamId, DateTime? from, DateTime? to)
        {
            // A deal linked to several teams in TeamId is yielded once per link, so its board
            // count includes it once per link.
            var query = TeamId
               .Select(dt => dt.Deal);

            var teamGroups = query
                .GroupBy(
                    d => d.Board.Pipeline.Name,
                    d => d
                )
                .Select(group => new PipelineStatsDto
                {
                    Id = Guid.NewGuid(), // or group.Key.Id if grouping by Id
                    Name = group.Key,
                    Stages = group
                        .Where(d => d.CreatedAt >= from && d.CreatedAt <= to)
             .GroupBy(
                 d => d.Board.Name,
                 d => d
             )
             .Select(boardGroup => new StageStatsDto
             {
                 Id = Guid.NewGuid(), // or group.Key.Id if grouping by Id
                 Name = boardGroup.Key,
                 Count = boardGroup.Count()
             })
             .ToList()
                })
                .ToList();

            // User links are grouped the same way, independently of the team side.
            var query2 = UserId
               .Select(du => du.Deal);

            // Group by stage name
            var userGroups = query2
                .GroupBy(d => d.Board.Pipeline.Name,
                    d => d)
                .Select(group => new PipelineStatsDto
                {
                    Id = Guid.NewGuid(), // or group.Key.Id if grouping by Id
                    Name = group.Key,
                    Stages = group
                     .Where(d => d.CreatedAt >= from && d.CreatedAt <= to)
                    .GroupBy(
                        d => d.Board.Name,
                        d => d
                    )
                    .Select(boardGroup => new StageStatsDto
                    {
                        Id = Guid.NewGuid(), // or group.Key.Id if grouping by Id
                        Name = boardGroup.Key,
                        Count = boardGroup.Count()
                    })
                    .ToList()
                })
                .ToList();
            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // Merges by pipeline name, and for a board name present on both sides keeps only the
            // first StageStatsDto without adding counts: team Open 3 and user Open 2 give Open 3.
            // The merged Id is the team side's GUID whenever the team side has that pipeline.
            var finalRes = mergedGroups.GroupBy(x => new
            {
                x.Name,
            })
                .Select(g => new PipelineStatsDto
                {
                    Id = g.First().Id,
                    Name = g.Key.Name,
                    Stages = g.SelectMany(x => x.Stages)   // combine all stages
                .GroupBy(x => new { x.Name })      // distinct per Name only
                .Select(x => x.First())          // take only 1 (or change logic)
                .ToList()
                })
                .ToList();

            return finalRes;
        }

        /// <summary>
        /// Groups deals by the date their Board was created, not by the deal's own date, then
        /// within each board date counts deals whose CreatedAt falls in range per board name. Board
        /// dates with no deals in range stay in the result with an empty Stages list.
        /// </summary>
        private async Task<List<TicketAndCaseStageCreatedDto>> TicketCaseStageCreated(List<DealUser> UserId, List<DealTeam> TeamId, DateTime? from, DateTime? to)
        {
            var query = TeamId
                .Select(query => query.Deal);

            var teamGroups = query
                .GroupBy(
                    d => d.Board.CreatedAt.Date,
                    d => d)
                .Select(group => new
                {
                    CreatedAt = group.Key.Date,
                    Stages = group
                     .Where(d => d.CreatedAt >= from && d.CreatedAt <= to)
                         .GroupBy(query => query.Board.Name)
          .Select(stage => new StageStatsDto
          {
              Name = stage.Key,
              Count = stage.Count(),
              CreatedAt = group.Key.Date.ToString("dd/MM/yyyy")
          })
          .ToList()
                })
                .ToList();

            var query2 = UserId
                .Select(query => query.Deal);

            // Group by CreatedAt (date only, not datetime!)
            var userGroups = query2
                .GroupBy(query => query.Board.CreatedAt.Date,
                    d => d)
                .Select(group => new
                {
                    CreatedAt = group.Key.Date,
                    Stages = group
                     .Where(d => d.CreatedAt >= from && d.CreatedAt <= to)
                        .GroupBy(query => query.Board.Name)
                        .Select(stage => new StageStatsDto
                        {
                            Name = stage.Key,
                            Count = stage.Count(),
                            CreatedAt = group.Key.Date.ToString("dd/MM/yyyy")
                        })
                        .ToList()
                })
                .ToList();
            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // Unlike TicketPipelineStats, matching board names are summed here: team Open 3 and
            // user Open 2 on the same date give Open 5. The slash in the custom format is replaced
            // by the current culture's date separator, so the string depends on the server
            // culture.
            var finalRes = mergedGroups.GroupBy(x => new { x.CreatedAt })
                .Select(g => new TicketAndCaseStageCreatedDto
                {
                    CreatedAt = g.Key.CreatedAt.ToString("dd/MM/yyyy"),
                    Stages = g.SelectMany(x => x.Stages)   // combine all stages
                        .GroupBy(x => new { x.Name })      // one entry per Name
                        .Select(x => new StageStatsDto
                        {
                            Name = x.Key.Name,
                            Count = x.Sum(s => s.Count),
                            CreatedAt = x.First().CreatedAt
                        })
                        .ToList()
                })
                .ToList();

            return finalRes;
        }

        /// <summary>
        /// Counts deals with TicketCreatedAt in range per team name. The team side skips links
        /// without a Team but then keys on the deal's first DealTeams entry, so First throws
        /// InvalidOperationException for a deal with no DealTeams; the user side uses
        /// FirstOrDefault and ?., so deals without a team fall under a null key.
        /// </summary>
        private async Task<List<DealTeamStatsDto>> TicketTeamHandleStats(List<DealUser> UserId, List<DealTeam> TeamId, DateTime? from, DateTime? to)
        {
            var query = TeamId
                .Where(query => query.Team != null)
                .Select(query => query.Deal);

            var teamGroups = query
                .GroupBy(
                   d => d.DealTeams.First().Team.Name,
                    d => d
                )
                .Select(group => new
                {
                    Key = group.Key,
                    Count = (group.Where(query => query.TicketCreatedAt >= from && query.TicketCreatedAt <= to)).Count()
                })
                .ToList();

            var query2 = UserId
                .Select(query => query.Deal);

            // Group by stage name
            var userGroups = query2
                .GroupBy(d => d.DealTeams.FirstOrDefault()?.Team?.Name,
                    d => d)
                .Select(group => new
                {
                    Key = group.Key,
                    Count = (group.Where(query => query.TicketCreatedAt >= from && query.TicketCreatedAt <= to)).Count()
                })
                .ToList();
            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();


            // Sums per team name across both sides; a deal reached through both a team link and a
            // user link is counted on each side, giving 2 rather than 1.
            var finalRes = mergedGroups
                .GroupBy(x => x.Key)
                .Select(g => new DealTeamStatsDto
                {
                    Name = g.Key,
                    Count = g.Sum(x => x.Count)   // total across ALL lists
                })
                .ToList();

            return finalRes;
        }

        /// <summary>
        /// Returns the board with the highest average resolution time in minutes, or null when no
        /// closed deal has both dates. Each side averages per board name; a board whose closed
        /// deals all lack TicketCreatedAt gets 0 from DefaultIfEmpty and HasTicketDates false, and
        /// is dropped below.
        /// </summary>
        private async Task<DealTeamStatsDto> CalculateTeamAverageResolution(List<DealUser> UserId, List<DealTeam> TeamId)
        {
            var results = TeamId
                .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt.HasValue) // only closed tickets
                .ToList()
                .GroupBy(query => query.Board.Name)
                .Select(deal => new
                {
                    Name = deal.Key,
                    TicketCount = deal.Count(),
                    HasTicketDates = deal.Any(t => t.TicketCreatedAt.HasValue && t.TicketClosedAt.HasValue),
                    AvgResolutionTime = deal
                        .Where(t => t.TicketCreatedAt.HasValue && t.TicketClosedAt.HasValue)
                        .Select(t => (t.TicketClosedAt!.Value - t.TicketCreatedAt!.Value).TotalMinutes)
                        .DefaultIfEmpty(0) // avoid empty sequence errors
                        .Average()
                })
                .OrderByDescending(x => x.AvgResolutionTime)
                .ToList();

            var userResults = UserId
                 .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt.HasValue) // only closed tickets
                .ToList()
                .GroupBy(query => query.Board.Name)
                .Select(deal => new
                {
                    Name = deal.Key,
                    TicketCount = deal.Count(),
                    HasTicketDates = deal.Any(t => t.TicketCreatedAt.HasValue && t.TicketClosedAt.HasValue),
                    AvgResolutionTime = deal
                        .Where(t => t.TicketCreatedAt.HasValue && t.TicketClosedAt.HasValue)
                        .Select(t => (t.TicketClosedAt!.Value - t.TicketCreatedAt!.Value).TotalMinutes)
                        .DefaultIfEmpty(0) // avoid empty sequence errors
                        .Average()
                })
                .OrderByDescending(x => x.AvgResolutionTime)
                .ToList();

            // Merge both lists into one
            var mergedGroups = results.Concat(userResults).ToList();

            var filteredList = mergedGroups
                .Where(s => s.HasTicketDates == true)
                .ToList();

            // Averages the per-side averages without weighting by TicketCount: team Open at 60
            // minutes over ten deals and user Open at 120 over one give 90, not about 65.
            var finalRes = filteredList
                .GroupBy(x => x.Name)
                .Select(g => new DealTeamStatsDto
                {
                    Name = g.Key,
                    Count = (decimal)g.Average(x => x.AvgResolutionTime)
                })
                .OrderByDescending(x => x.Count)
                .FirstOrDefault();

            return finalRes;
        }

        /// <summary>
        /// Team side: closed deals grouped by board name, each group picking the id with the
        /// longest span; a null span from a missing TicketCreatedAt sorts as TimeSpan.MinValue,
        /// last. The user side groups by pipeline name instead and requires both dates.
        /// </summary>
        private async Task<DealStatsDto> TicketLongestResolutionPerStage(List<DealTeam> TeamId, List<DealUser> UserId)
        {
            var results = TeamId
                .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt.HasValue) // only closed tickets
                .ToList()
                .GroupBy(query => query.Board.Name)
                .Select(group => new
                {
                    Stage = group.Key,
                    id = group.OrderByDescending(x => (x.TicketClosedAt - x.TicketCreatedAt) ?? TimeSpan.MinValue)
                               .Select(x => x.Id)
                               .FirstOrDefault()
                })
                .ToList();

            var totalMinutes = UserId
            .Select(query => query.Deal)
            .Where(query => query.TicketCreatedAt.HasValue && query.TicketClosedAt.HasValue)
            .ToList()
                .GroupBy(query => query.Board.Pipeline.Name) // ✅ Group by Stage
                .Select(group => new
                {
                    Stage = group.Key,
                    id = group.OrderByDescending(x => (x.TicketClosedAt - x.TicketCreatedAt) ?? TimeSpan.MinValue)
                .Select(x => x.Id)
                .FirstOrDefault()
                }).ToList();

            // User-side candidates come first in this concatenation, which decides the result
            // below.
            var concatRes = totalMinutes.Concat(results).ToList();

            // For each candidate id the deal is looked up in both link lists, and the first
            // candidate that resolves is returned; when the user side has any group, that is its
            // first group's pick, with no comparison of spans across groups. Null when no closed
            // deal exists.
            var finalRes = concatRes.Select(d =>
                TeamId.Select(query => query.Deal).Concat(UserId.Select(query => query.Deal))
                .Where(query => query.TicketClosedAt.HasValue)
                      .OrderByDescending(x => ((x.TicketClosedAt - x.TicketCreatedAt) ?? TimeSpan.Zero).TotalMinutes)
                      .Where(x => x.Id == d.id) // filter only deals from that stage
                      .Select(x => new DealStatsDto
                      {
                          Id = x.Id,
                          Name = x.Name
                      })
                      .FirstOrDefault()
                )
                .Where(x => x != null)
                .FirstOrDefault();

            return finalRes;
        }

        /// <summary>
        /// Each group's pick is the deal with the earliest TicketClosedAt, not the smallest
        /// closed-minus-created span; team groups are keyed by board name and user groups, which
        /// need both dates, by pipeline name.
        /// </summary>
        private async Task<DealStatsDto> TicketShortestResolutionPerStage(List<DealTeam> TeamId, List<DealUser> UserId)
        {
            var results = TeamId
                .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt.HasValue) // only closed tickets
                .ToList()
                .GroupBy(query => query.Board.Name)
                .Select(group => new
                {
                    Stage = group.Key,
                    id = group.OrderBy(x => x.TicketClosedAt ?? DateTime.MinValue)
                               .Select(x => x.Id)
                               .FirstOrDefault()
                })
                .ToList();

            var totalMinutes = UserId
               .Select(query => query.Deal)
               .Where(query => query.TicketCreatedAt.HasValue && query.TicketClosedAt.HasValue)
               .ToList()
                .GroupBy(query => query.Board.Pipeline.Name) // ✅ Group by Stage
                .Select(group => new
                {
                    Stage = group.Key,
                    id = group.OrderBy(x => x.TicketClosedAt ?? DateTime.MinValue)
                .Select(x => x.Id)
                .FirstOrDefault()
                }).ToList();

            var concatRes = totalMinutes.Concat(results).ToList();

            // Candidate ids are looked up only among team-side deals, so a user-side pick that is
            // not also a team deal yields null and is skipped. The OrderBy reads .Value on the
            // span before the id filter, so any closed team deal without TicketCreatedAt throws
            // InvalidOperationException.
            var finalRes = concatRes.Select(d =>
                       TeamId.Select(query => query.Deal)
                       .Where(query => query.TicketClosedAt.HasValue)
                      .OrderBy(x => (x.TicketClosedAt - x.TicketCreatedAt).Value.TotalMinutes)
                      .Where(x => x.Id == d.id) // filter only deals from that stage
                      .Select(x => new DealStatsDto
                      {
                          Id = x.Id,
                          Name = x.Name
                      })
                      .FirstOrDefault()
                )
                .Where(x => x != null)
                .FirstOrDefault();

            return finalRes;
        }

        /// <summary>
        /// Deduplicates on (board name, deal id) so a deal reached through both a team link and a
        /// user link counts once, then groups in-range deals by board name, which Stage therefore
        /// carries. Four deals with one IsWin true give TotalDeals 4, ConvertedDeals 1 and
        /// ConversionRate 0.25; a null IsWin counts as not converted.
        /// </summary>
        private async Task<List<PipelineConversionDto>> CalculateDealConversionByPipeline(List<DealUser> UserId, List<DealTeam> TeamId, DateTime? from, DateTime? to)
        {
            // Merge both lists into one
            var mergedGroups = TeamId.Select(query => query.Deal)
                .Concat(UserId.Select(query => query.Deal))
                .GroupBy(d => (d.Board.Name, d.Id))
                     .Select(g => g.First())
                .ToList();

            // The date filter applies after deduplication; a null from or to makes every
            // comparison false and returns an empty list.
            var query = mergedGroups.Where(query => query.CreatedAt >= from && query.CreatedAt <= to)
                   .GroupBy(query => new
                   {
                       query.Board.Name
                   })
                .Select(g => new PipelineConversionDto
                {
                    Stage = g.Key.Name,
                    TotalDeals = g.Count(),
                    ConvertedDeals = g.Count(s => s.IsWin.HasValue && s.IsWin.Value),
                    ConversionRate = g.Count() > 0 ? (double)g.Count(s => s.IsWin.HasValue && s.IsWin.Value) / g.Count() : 0
                }).ToList();

            return query;
        }

        /// <summary>
        /// Averages first-response minutes over responded deals that have both timestamps.
        /// DefaultIfEmpty(0) pads each side separately, so an empty side adds a 0 to the average:
        /// team [10, 20] with no user rows averages [10, 20, 0] to 10, and two empty sides give 0.
        /// </summary>
        private async Task<double> CalculateTeamFirstResponseTimeInMinutes(List<DealUser> UserId, List<DealTeam> TeamId)
        {
            var calculateTeam = TeamId
            .Select(query => query.Deal)
            .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue && ticket.TicketCreatedAt.HasValue)
            .Select(ticket => (ticket.FirstResponseTime!.Value - ticket.TicketCreatedAt!.Value).TotalMinutes)
            .DefaultIfEmpty(0)
            .ToList();

            // Case 2: UserId is not null
            var calcualteUser = UserId
                .Select(query => query.Deal)
                .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue && ticket.TicketCreatedAt.HasValue)
                .Select(ticket => (ticket.FirstResponseTime!.Value - ticket.TicketCreatedAt!.Value).TotalMinutes)
                .DefaultIfEmpty(0)
                .ToList();

            var calculate = calculateTeam.Concat(calcualteUser).ToList();

            var avg = calculate.Average();

            return avg;
        }

        /// <summary>
        /// The 0 is added only when both sides are empty, so closed durations [30, 90] average to
        /// 60; closed deals missing TicketCreatedAt are skipped.
        /// </summary>
        private async Task<double> CalculateTeamAverageResolveTimeInMinutes(List<DealUser> UserId, List<DealTeam> TeamId)
        {
            // TeamId: existing query, project whole team deals
            var teamDeals = TeamId
                .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt.HasValue) // ✅ only include tickets that are closed
                .ToList();

            // Project each deal to a resolution duration (minutes)
            var teamDurations = teamDeals
                .Where(ticket => ticket.TicketCreatedAt.HasValue && ticket.TicketClosedAt.HasValue)
                .Select(ticket => (ticket.TicketClosedAt!.Value - ticket.TicketCreatedAt!.Value).TotalMinutes)
                .ToList();

            // UserId: existing query, project whole user deals
            var userDeals = UserId
                .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt.HasValue) // ✅ only include tickets that are closed
                .ToList();

            // Project each deal to a resolution duration (minutes)
            var userDurations = userDeals
                .Where(ticket => ticket.TicketCreatedAt.HasValue && ticket.TicketClosedAt.HasValue)
                .Select(ticket => (ticket.TicketClosedAt!.Value - ticket.TicketCreatedAt!.Value).TotalMinutes)
                .ToList();

            // Combine both
            var allDurations = teamDurations.Concat(userDurations).DefaultIfEmpty(0).ToList();

            // Average in minutes
            var averageMinutes = allDurations.Average();

            return averageMinutes;
        }

        /// <summary>
        /// Returns five inner lists in a fixed order: Open/Close counts, team SLA buckets, user SLA
        /// buckets, average first response, average resolve time. The outer list carries no labels,
        /// so callers depend on this order.
        /// </summary>
        private async Task<List<List<DealUserStatsDto>>> TicketUserPerformanceStats(List<DealUser> UserId, List<DealTeam> TeamId, DateTime? from, DateTime? to)
        {
            // 1. Open Ticket
            var query = UserId
                .Select(query => query.Deal);

            // Group by stage name
            var query2 = TeamId
                .Select(query => query.Deal);

            // Open counts distinct names of deals that are not won, per side and without a date
            // filter; the two sides are concatenated, so a name present on both counts twice.
            // Close, below, counts distinct (Id, Name) pairs of won deals whose TicketCreatedAt is
            // in range.
            var res1 = query2
            .Where(d => !(d.IsWin.HasValue && d.IsWin.Value))
            .Select(d => d.Name)
            .Distinct();

            var res2 = query
            .Where(d => !(d.IsWin.HasValue && d.IsWin.Value))
            .Select(d => d.Name)
            .Distinct();

            var combined = res1.Concat(res2).ToList();

            // General Tickets
            var queryGeneral = UserId
            .Select(query => query.Deal);

            // Team Tickets
            var queryTeam = TeamId
            .Select(query => query.Deal);

            // Group by stage name for users
            var userTickets = queryGeneral
            .Where(d => d.TicketCreatedAt >= from && d.TicketCreatedAt <= to)
            .Where(d => d.IsWin.HasValue && d.IsWin.Value)
            .Select(d => new { d.Id, d.Name })
            .Distinct()
            .ToList();

            // Group by stage name for teams
            var teamTickets = queryTeam
            .Where(d => d.TicketCreatedAt >= from && d.TicketCreatedAt <= to)
            .Where(d => d.IsWin.HasValue && d.IsWin.Value)
            .Select(d => new { d.Id, d.Name })
            .Distinct()
            .ToList();

            // Merge them
            var combinedTickets = userTickets.Concat(teamTickets).ToList();

            // Always exactly two entries, Open then Close.
            var groupedList = new List<DealUserStatsDto>
            {
                new DealUserStatsDto
                {
                    Name = "Open",
                    Count = combined.Count
                },
                        new DealUserStatsDto
                {
                    Name = "Close",
                    Count = combinedTickets.Count
                }
            };

            // 3. First Response
            var groupedList2 = TeamId
            .Select(query => query.Deal)
        .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue)
        .Select(ticket => new
        {
            ticket.Id,
            ticket.Name,
            FirstResponseTimeInMinutes = (ticket.FirstResponseTime.Value - ticket.TicketCreatedAt.Value).TotalMinutes,
            FirstResponseGrouped = string.Compare(ticket.Board.Name, "Resolved", true) == 0
                                 || string.Compare(ticket.Board.Name, "Closed", true) == 0
                ? "Met SLA"
                : "Did not Meet SLA"
        })
        .GroupBy(ticket => ticket.FirstResponseGrouped)
        .Select(group => new DealUserStatsDto
        {
            Name = group.Key,
            Count = group.Count()
        }).ToList();

            // The SLA bucket depends only on the deal's current board name: Resolved or Closed in
            // any letter case gives Met SLA, anything else Did not Meet SLA. A bucket with no
            // deals is absent, so the list can hold one entry or none. Reading
            // TicketCreatedAt.Value throws for a responded deal without that date.
            var groupedList3 = UserId
            .Select(query => query.Deal)
        .Where(ticket => ticket.IsResponded && ticket.FirstResponseTime.HasValue)
        .Select(ticket => new
        {
            ticket.Id,
            ticket.Name,
            FirstResponseTimeInMinutes = (ticket.FirstResponseTime.Value - ticket.TicketCreatedAt.Value).TotalMinutes,
            FirstResponseGrouped = string.Compare(ticket.Board.Name, "Resolved", true) == 0
                                 || string.Compare(ticket.Board.Name, "Closed", true) == 0
                ? "Met SLA"
                : "Did not Meet SLA"
        })
        .GroupBy(ticket => ticket.FirstResponseGrouped)
        .Select(group => new DealUserStatsDto
        {
            Name = group.Key,
            Count = group.Count()
        }).ToList();


            // Each call passes one side empty, which makes CalculateTeamFirstResponseTimeInMinutes
            // pad that side with 0: team [10, 20] gives 10, user [30] gives 15, and the mean (10 +
            // 15) / 2 = 12.5 is truncated to 12 below.
            var teamFirstResponse = await CalculateTeamFirstResponseTimeInMinutes(new List<DealUser>(), TeamId);
            var userFirstResponse = await CalculateTeamFirstResponseTimeInMinutes(UserId, new List<DealTeam>());

            List<DealUserStatsDto> groupedList3New;

            // Example: average first response time
            double averageFirstResponseTime = (teamFirstResponse + userFirstResponse) / 2;

            // ✅ Average first response time
            groupedList3New = new List<DealUserStatsDto>
            {
                new DealUserStatsDto
                {
                    Name = "Average First Response Time",
                    Count = (int)averageFirstResponseTime
                }
            };

            // 4. Average Resolution
            var teamResults = TeamId
                .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt.HasValue) // ✅ only include tickets that are closed
                .ToList()
                .GroupBy(ticket => string.Compare(ticket.Board.Name, "Resolved", true) == 0
                                || string.Compare(ticket.Board.Name, "Closed", true) == 0
                    ? "Met SLA"
                    : "Did not Meet SLA")
                .Select(group => new DealUserStatsDto
                {
                    Name = group.Key,
                    Count = group.Count()
                }).ToList();

            // 🔹 Step 2: Projection (UserId)
            var userResults = UserId
                .Select(query => query.Deal)
                .Where(query => query.TicketClosedAt.HasValue) // ✅ only include tickets that are closed
                .ToList()
                .GroupBy(ticket => string.Compare(ticket.Board.Name, "Resolved", true) == 0
                                || string.Compare(ticket.Board.Name, "Closed", true) == 0
                    ? "Met SLA"
                    : "Did not Meet SLA")
                .Select(group => new DealUserStatsDto
                {
                    Name = group.Key,
                    Count = group.Count()
                }).ToList();

            // 🔹 Step 3: Concatenate in memory
            var concatRes1 = teamResults.Concat(userResults).ToList();

            List<DealUserStatsDto>? concatRes2 = null;

            // The label is fixed, so the entry always reads Average resolve time - Met AHT
            // whatever minutes are computed.
            var resolveTimeGroup = $"Met AHT";

            concatRes2 = new List<DealUserStatsDto>
            {
                new DealUserStatsDto
                {
                    // The cast truncates toward zero, so 59.9 minutes reports 59.
                    Name = $"Average resolve time - {resolveTimeGroup}",
                    Count = (int)await CalculateTeamAverageResolveTimeInMinutes(UserId, TeamId)
                }
            };

            var res = new List<List<DealUserStatsDto>>
            {
                groupedList,
                groupedList2,
                groupedList3,
                groupedList3New,
                concatRes2
            };

            return res;
        }

        /// <summary>
        /// Counts in-range deals per pipeline name and keeps only pipelines named 1 stars to 5
        /// stars. A matching pipeline whose deals all fall outside the range still appears with
        /// Count 0, and a null board or pipeline gives a null key that the filter drops.
        /// </summary>
        private async Task<List<DealUserStatsDto>> TicketUserRatingsStats(List<DealTeam> DealTeam, List<DealUser> UserId, DateTime? from, DateTime? to)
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
                .Where(s => s.Key == "5 stars" || s.Key == "4 stars" || s.Key == "3 stars" || s.Key == "2 stars" || s.Key == "1 stars")
                .ToList();

            // Team and user counts for the same rating name are added: 3 and 2 give 5.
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
        /// The date filter runs before grouping, so pipelines with no in-range deals are absent.
        /// Each deal is tallied under the Sentiment of its first DealPrediction, a missing
        /// prediction or null sentiment becoming the empty string. When both sides have sentiment X
        /// under one pipeline, the merge keeps the first entry's count instead of adding: team 4
        /// and user 2 give 4.
        /// </summary>
        private async Task<List<DealTeamStatsDto>> TicketSentimentStats(List<DealTeam> TeamId, List<DealUser> UserId, DateTime? from, DateTime? to)
        {

            var query = TeamId
            .Select(query => query.Deal)
            .Where(query => query.CreatedAt >= from && query.CreatedAt <= to);

            var teamGroups = query
                .GroupBy(d => d?.Board?.Pipeline?.Name,
                    d => d
                )
                .Select(group => new
                {
                    Name = group.Key!,
                    Id = Guid.NewGuid(),
                    Deals = group
                    .GroupBy(g => g.DealPrediction.FirstOrDefault()?.Sentiment)
                    .Select(sentimentGroup => new DealStatsDto
                    {
                        Id = Guid.NewGuid(),
                        Name = sentimentGroup.Key ?? "",
                        count = sentimentGroup.Count()
                    })
                    .ToList()
                })
                .ToList();

            var query2 = UserId
                .Select(query => query.Deal)
                        .Where(query => query.CreatedAt >= from && query.CreatedAt <= to);

            // Group by stage name
            var userGroups = query2
                .GroupBy(d => d?.Board?.Pipeline?.Name,
                    d => d)
                .Select(group => new
                {
                    Name = group.Key!,
                    Id = Guid.NewGuid(),
                    Deals = group
                    .GroupBy(g => g.DealPrediction.FirstOrDefault()?.Sentiment)
                    .Select(sentimentGroup => new DealStatsDto
                    {
                        Id = Guid.NewGuid(),
                        Name = sentimentGroup.Key ?? "",
                        count = sentimentGroup.Count()
                    })
                    .ToList()
                })
                .ToList();
            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // 2. Build final grouped result
            var result = mergedGroups
       .GroupBy(p => p.Name) // GroupBy Name since that's your uniqueness key
       .Select(g => new DealTeamStatsDto
       {
           Name = g.Key,
           Deals = g.SelectMany(x => x.Deals)   // combine all deals
               .GroupBy(d => d.Name)            // dedupe ONLY on Name
               .Select(d => d.First())          // take first occurrence
               .ToList()
       })
       .ToList();

            return result;
        }

        /// <summary>
        /// Same shape as TicketSentimentStats, keyed by Emotion; with no ?. after FirstOrDefault, a
        /// deal with no DealPrediction entries throws NullReferenceException. The merge again keeps
        /// the first count per name.
        /// </summary>
        private async Task<List<DealTeamStatsDto>> TicketEmotionStats(List<DealTeam> TeamId, List<DealUser> UserId, DateTime? from, DateTime? to)
        {

            var query = TeamId
            .Select(query => query.Deal)
            .Where(query => query.CreatedAt >= from && query.CreatedAt <= to);

            var teamGroups = query
                .GroupBy(d => d?.Board?.Pipeline?.Name,
                    d => d
                )
                .Select(group => new
                {
                    Name = group.Key!,
                    Id = Guid.NewGuid(),
                    Deals = group
                    .GroupBy(g => g.DealPrediction.FirstOrDefault().Emotion)
                    .Select(sentimentGroup => new DealStatsDto
                    {
                        Id = Guid.NewGuid(),
                        Name = sentimentGroup.Key ?? "",
                        count = sentimentGroup.Count()
                    })
                    .ToList()
                })
                .ToList();

            var query2 = UserId
                .Select(query => query.Deal)
                        .Where(query => query.CreatedAt >= from && query.CreatedAt <= to);

            // Group by stage name
            var userGroups = query2
                .GroupBy(d => d?.Board?.Pipeline?.Name,
                    d => d)
                .Select(group => new
                {
                    Name = group.Key!,
                    Id = Guid.NewGuid(),
                    Deals = group
                    .GroupBy(g => g.DealPrediction.FirstOrDefault().Emotion)
                    .Select(sentimentGroup => new DealStatsDto
                    {
                        Id = Guid.NewGuid(),
                        Name = sentimentGroup.Key ?? "",
                        count = sentimentGroup.Count()
                    })
                    .ToList()
                })
                .ToList();
            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // 2. Build final grouped result
            var result = mergedGroups
       .GroupBy(p => p.Name) // GroupBy Name since that's your uniqueness key
       .Select(g => new DealTeamStatsDto
       {
           Name = g.Key,
           Deals = g.SelectMany(x => x.Deals)   // combine all deals
               .GroupBy(d => d.Name)            // dedupe ONLY on Name
               .Select(d => d.First())          // take first occurrence
               .ToList()
       })
       .ToList();

            return result;
        }

        /// <summary>
        /// Same shape keyed by RootCause and returned as RootCauseDto; the merged Id is the first
        /// group's random GUID, so it changes on every call.
        /// </summary>
        private async Task<List<RootCauseDto>> TicketConversionStats(List<DealTeam> TeamId, List<DealUser> UserId, DateTime? from, DateTime? to)
        {

            var query = TeamId
            .Select(query => query.Deal)
            .Where(query => query.CreatedAt >= from && query.CreatedAt <= to);

            var teamGroups = query
                .GroupBy(d => d?.Board?.Pipeline?.Name,
                    d => d
                )
                .Select(group => new
                {
                    Name = group.Key!,
                    Id = Guid.NewGuid(),
                    Deals = group
                    .GroupBy(g => g.DealPrediction.FirstOrDefault().RootCause)
                    .Select(sentimentGroup => new DealStatsDto
                    {
                        Id = Guid.NewGuid(),
                        Name = sentimentGroup.Key ?? "",
                        count = sentimentGroup.Count()
                    })
                    .ToList()
                })
                .ToList();

            var query2 = UserId
                .Select(query => query.Deal)
                        .Where(query => query.CreatedAt >= from && query.CreatedAt <= to);

            // Group by stage name
            var userGroups = query2
                .GroupBy(d => d?.Board?.Pipeline?.Name,
                    d => d)
                .Select(group => new
                {
                    Name = group.Key!,
                    Id = Guid.NewGuid(),
                    Deals = group
                    .GroupBy(g => g.DealPrediction.FirstOrDefault().RootCause)
                    .Select(sentimentGroup => new DealStatsDto
                    {
                        Id = Guid.NewGuid(),
                        Name = sentimentGroup.Key ?? "",
                        count = sentimentGroup.Count()
                    })
                    .ToList()
                })
                .ToList();
            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // 2. Build final grouped result
            var result = mergedGroups
                .GroupBy(p => new { p.Name })
                .Select(g => new RootCauseDto
                {
                    Name = g.Key.Name,
                    Id = g.First().Id,
                    Deals = g.SelectMany(x => x.Deals) // combine all deals
                        .GroupBy(d => new { d.Name })
                        .Select(d => d.First())        // take first occurrence
                        .ToList()
                })
                .ToList();

            return result;
        }

        /// <summary>
        /// Tallies deals per pipeline by the pair (AnxietyLevel, ContentType) of the first
        /// prediction, nulls mapped to empty, named with a comma and space: level X with no content
        /// type becomes "X, ". Merging keeps the first count per name, as in the sentiment method.
        /// </summary>
        private async Task<List<DealTeamStatsDto>> TicketAnxietyAndContentStats(List<DealTeam> TeamId, List<DealUser> UserId, DateTime? from, DateTime? to)
        {

            var query = TeamId
            .Select(query => query.Deal)
            .Where(query => query.CreatedAt >= from && query.CreatedAt <= to);

            var teamGroups = query
                .GroupBy(d => d?.Board?.Pipeline?.Name,
                    d => d
                )
                .Select(group => new
                {
                    Name = group.Key,
                    Id = Guid.NewGuid(),
                    Deals = group
                    .GroupBy(g =>
                    (
                        g.DealPrediction.FirstOrDefault().AnxietyLevel ?? "",
                        g.DealPrediction.FirstOrDefault().ContentType ?? ""
                    ),
                    (key, items) => new
                    {
                        Name = $"{key.Item1}, {key.Item2}",
                        count = items.Count()
                    })
                    .Select(sentimentGroup => new DealStatsDto
                    {
                        Id = Guid.NewGuid(),
                        Name = sentimentGroup.Name ?? "",
                        count = sentimentGroup.count
                    })
                    .ToList()
                })
                .ToList();

            var query2 = UserId
                .Select(query => query.Deal)
                        .Where(query => query.CreatedAt >= from && query.CreatedAt <= to);

            // Group by stage name
            var userGroups = query2
                .GroupBy(d => d?.Board?.Pipeline?.Name,
                    d => d)
                .Select(group => new
                {
                    Name = group.Key!,
                    Id = Guid.NewGuid(),
                    Deals = group
                    .GroupBy(g =>
                    (
                        g.DealPrediction.FirstOrDefault().AnxietyLevel ?? "",
                        g.DealPrediction.FirstOrDefault().ContentType ?? ""
                    ),
                   (key, items) => new
                   {
                       Name = $"{key.Item1}, {key.Item2}",
                       count = items.Count()
                   })
                    .Select(sentimentGroup => new DealStatsDto
                    {
                        Id = Guid.NewGuid(),
                        Name = sentimentGroup.Name ?? "",
                        count = sentimentGroup.count
                    })
                    .ToList()
                })
                .ToList();
            // Merge both lists into one
            var mergedGroups = teamGroups.Concat(userGroups).ToList();

            // 2. Build final grouped result
            var result = mergedGroups
           .GroupBy(p => p.Name) // GroupBy Name since that's your uniqueness key
           .Select(g => new DealTeamStatsDto
           {
               Name = g.Key,
               Deals = g.SelectMany(x => x.Deals)   // combine all deals
                   .GroupBy(d => d.Name)            // dedupe ONLY on Name
                   .Select(d => d.First())          // take first occurrence
                   .ToList()
           })
           .ToList();

            return result;
        }

    }
}
