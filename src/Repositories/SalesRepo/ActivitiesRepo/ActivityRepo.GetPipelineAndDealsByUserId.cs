/*
 * Builds, for one user, the top-level pipelines owned by the account that ExtractParentId
 * resolves, keeping those the user reaches directly or through a team, each listing the deals the
 * user can also reach. Three queries run in order: team ids, then pipelines, then deals limited to
 * the found pipeline ids. The results are joined in memory.
 */
using System.Collections.Generic;
using System.Linq;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public partial class ActivityRepo : IActivitiesRepo
    {
        private obnora.Configurations.DatabaseContext dbContext => _dbContext;

        public async Task<List<PipelineDealsDto>> GetPipelineAndDealsByUserIdAsync(Guid userId)
        {
            // Pipelines are matched on this resolved owner id, not on userId itself.
            var parentId = await new ExtractParentId(dbContext).GetParentIdAsync(userId);

            // Loaded once and reused in both queries. An empty list means only direct user links
            // grant access.
            var teamIds = await dbContext.UserTeams.Where(x => x.UserId == userId)
                .Select(x => x.TeamId).ToListAsync();

            // ParentId == null keeps only top-level pipelines. Results are sorted by name, which
            // fixes the order of the returned list.
            var pipelines = await dbContext.Pipelines
                .AsNoTracking()
                .Where(p => p.UserId == parentId && p.ParentId == null)
                .Select(p =>
                    new
                    {
                        p.Id,
                        p.Name,
                        HasAccess = p.PipelineUsers
                                        .Any(u => u.UserId ==
                                                  userId) || p
                                        .PipelineTeams
                                        .Any(
                                            t => teamIds.Contains(t.TeamId))
                    }).Where(p => p.HasAccess).OrderBy(p => p.Name)
                .ToListAsync();

            var pipelineIds = pipelines.Select(p => p.Id).ToList();

            // Deal access is checked on its own, so a deal in a reachable pipeline is still
            // dropped unless the user or one of their teams is linked to the deal.
            var deals = await dbContext.Deals
                .AsNoTracking()
                .Where(d => pipelineIds.Contains(d.Board.PipelineId)
                            && (d.DealUsers.Any(u => u.UserId == userId)
                                || d.DealTeams.Any(t =>
                                    teamIds.Contains(t.TeamId))))
                .Select(d => new
                {
                    d.Id,
                    d.Name,
                    d.Board.PipelineId
                })
                .ToListAsync();

            // A pipeline with no visible deals still appears, with an empty Deals list.
            // ChildPipelines is always empty here.
            return pipelines.Select(p => new PipelineDealsDto
            {
                Id = p.Id,
                Label = p.Name!,
                Deals = deals
                    .Where(d => d.PipelineId == p.Id)
                    .Select(d => new DealInPipelineDto
                    {
                        Label = d.Name,
                        Id = d.Id
                    }).ToList(),
                ChildPipelines = new()
            }).ToList();
        }
    }
}
