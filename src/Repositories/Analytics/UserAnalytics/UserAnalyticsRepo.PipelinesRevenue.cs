/*
 * Computes up to five pipeline revenue figures for a user or team over a date range supplied by
 * the caller. It loads the parent account's top-level pipelines assigned to the id, with their
 * boards, deals and child pipelines. It then sums, in memory, the amounts of deals on boards named
 * Won that fall in the range and are linked to the id. A pipeline without children is scored on
 * its own boards, while one with children is replaced by those of its children assigned to the id.
 * The result is a pair of parallel name and revenue lists plus their total.
 */
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics.Pipeline;
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Analytics.UserAnalytics
{
    public partial class UserAnalyticsRepo : IUserAnalyticsRepo
    {
        /// <summary>
        /// The bounds are used exactly as given, and there is no try/catch here, so any exception
        /// reaches the caller.
        /// </summary>
        private async Task<(List<string> Labels, List<double> Revenues, double TotalRevenue)> PipelinesRevenue(DateTime startDate, DateTime endDate, string userTeamId)
        {
            // Resolve the user ID from the token
            var userId = _jwtToken.ExtractUserId();
            var helper = new Utils.Helper.ExtractParentId(_dbContext);
            var parentId = await helper.GetParentIdAsync(userId);
            // AsSplitQuery makes EF Core load the many included collections with separate SQL
            // queries instead of one wide join. Only top-level pipelines (ParentId null) are
            // fetched; child pipelines arrive through the Children include.
            var pipelines = await _dbContext.Pipelines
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
                                      .AsSplitQuery()
                                      .Where(p => p.UserId == parentId && p.ParentId == null && (
            p.PipelineUsers.Any(pu => pu.UserId == Guid.Parse(userTeamId)) ||
            p.PipelineTeams.Any(pt => pt.TeamId == Guid.Parse(userTeamId))
        )).ToListAsync();

            // When no pipeline matches, the method returns two empty lists and a zero total rather
            // than an error.
            if (pipelines.Count <= 0)
            {
                return (new List<string>(), new List<double>(), 0);
            }

            // A parent pipeline's own boards count only while it has no children. Once it has any,
            // only children assigned to the id are listed, each scored on its own Won boards, and
            // the parent's boards are not summed. A deal counts when either its creation time or
            // its update time is in the range and it is linked to the id as a team or a user.
            var topPipelines = pipelines
                       .SelectMany(pipeline => !pipeline.Children.Any()
                            ?
                       new List<PipelineValueDto>
                       {
                       new PipelineValueDto{Name = pipeline.Name , Revenue = pipeline.Boards
                      .Where(b => b.Name.Equals("Won"))
                      .SelectMany(b => b.Deals)
                      .Where(d => ((d.CreatedAt >= startDate && d.CreatedAt <= endDate) ||
                                  (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate)) &&
                                  (d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(userTeamId)) ||
                                    d.DealUsers.Any(du => du.UserId == Guid.Parse(userTeamId))))
                      .Sum(d => d.Amount.Value)}
                       }
                       :
                        pipeline.Children
                       .Where(child => child.PipelineTeams.Any(pt => pt.TeamId == Guid.Parse(userTeamId)) ||
                                       child.PipelineUsers.Any(pu => pu.UserId == Guid.Parse(userTeamId)))
                       .Select(child => new PipelineValueDto {
                        Name = child.Name, 
                        Revenue = child.Boards
                      .Where(b => b.Name.Equals("Won"))
                      .SelectMany(b => b.Deals)
                      .Where(d => ((d.CreatedAt >= startDate && d.CreatedAt <= endDate) ||
                                  (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate)) &&
                                  (d.DealTeams.Any(dt => dt.TeamId == Guid.Parse(userTeamId)) ||
                                    d.DealUsers.Any(du => du.UserId == Guid.Parse(userTeamId))))
                      .Sum(d => d.Amount.Value)
                       })
                       .Where(child => child.Revenue > 0)
                       )
                       .Where(p => p.Revenue > 0)
                       .OrderByDescending(p => p.Revenue)
                       .Take(5)
                       .ToList();

            // Zero revenues are dropped, then the rest are sorted in descending order and the
            // first five kept, so the total covers only those five; for revenues 900, 500, 300,
            // 200, 100 and 50, the lists hold the first five and TotalRevenue is 2000.
            var labels = topPipelines.Select(x => x.Name).ToList();
            var revenues = topPipelines.Select(x => x.Revenue).ToList();
            var totalRevenue = topPipelines.Sum(x => x.Revenue);

            return (labels, revenues, totalRevenue);
        }
    }
}
