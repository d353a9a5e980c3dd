/*
 * Loads deals with one related set each, and replaces the team and user assignments on the child
 * pipelines of a given pipeline. The four deal queries are read-only and differ only in which
 * navigation they include. UpdateChildPipelines loads every pipeline whose ParentId matches, along
 * with its team and user links. For each one it clears the existing links and then, if the DTO
 * lists ids, adds new link rows. Each helper calls SaveChangesAsync itself, so one update commits
 * in several separate saves.
 */
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using Azure.Core;
using obnora.Configurations;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo
    {
        /**
         * Method – Optimized Query Methods
         * Method Description – This method fetches deals with their contacts and the contacts' organizations
         */
        private async Task<List<Deal>> GetDealsWithContactsAsync(List<Guid> dealIds)
        {
            // AsNoTracking returns detached entities, so later edits to them are not saved. The
            // Contains filter becomes an IN query: an empty list yields an empty result, unknown
            // ids are skipped, and repeated ids do not repeat deals.
            var deals = await _context.Deals
                .AsNoTracking()
                .Where(d => dealIds.Contains(d.Id))
                .Include(d => d.ContactDeals)
                    .ThenInclude(cd => cd.Contact)
                        .ThenInclude(c => c.Organization)
                .ToListAsync();
            return deals;
        }

        /**
         * Method – Optimized Query Methods
         * Method Description – This method fetches deals with their organization
         */
        private async Task<List<Deal>> GetDealsWithOrganizationAsync(List<Guid> dealIds)
        {
            var deals = await _context.Deals
                .AsNoTracking()
                .Where(d => dealIds.Contains(d.Id))
                .Include(d => d.Organization)
                .ToListAsync();
            return deals;
        }
        /**
         * Method – Optimized Query Methods
         * Method Description – This method fetches deals with their teams
         */
        private async Task<List<Deal>> GetDealsWithTeamsAsync(List<Guid> dealIds)
        {
            var deals = await _context.Deals
                .AsNoTracking()
                .Where(d => dealIds.Contains(d.Id))
                .Include(d => d.DealTeams)
                    .ThenInclude(dt => dt.Team)
                .ToListAsync();
            return deals;
        }
        /**
         * Method – Optimized Query Methods
         * Method Description – This method fetches deals with their users
         */
        private async Task<List<Deal>> GetDealsWithUsersAsync(List<Guid> dealIds)
        {
            var deals = await _context.Deals
                .AsNoTracking()
                .Where(d => dealIds.Contains(d.Id))
                .Include(d => d.DealUsers)
                    .ThenInclude(du => du.User)
                .ToListAsync();
            return deals;
        }





        private async Task UpdateChildPipelines(Guid pipelineId, UpdatePipelineDto updatePipelineDto)
        {
            // These entities are tracked, and both collections are included because the Remove
            // helpers only iterate what was loaded here.
            var childPipelines = await _context.Pipelines
                .Where(p => p.ParentId == pipelineId)
                .Include(p => p.PipelineTeams)
                .Include(p => p.PipelineUsers)
                .ToListAsync();

            foreach (var childPipeline in childPipelines)
            {
                // TeamIds must be non-null because Count is read. Both branches clear the old
                // links first, so an empty list removes every team. For example, TeamIds [A, B]
                // removes the old links, saves, then adds two PipelineTeam rows and saves again.
                if (updatePipelineDto.TeamIds.Count == 0)
                {
                    await RemoveAssignPipelineToTeams(childPipeline);
                }
                else if (updatePipelineDto.TeamIds.Count > 0)
                {
                    await RemoveAssignPipelineToTeams(childPipeline);
                    await AssignPipelineToTeams(updatePipelineDto.TeamIds, childPipeline);
                }

                // Users follow the same clear-then-assign rule as teams. An empty UserIds leaves
                // the child with no user links.
                if (updatePipelineDto.UserIds.Count == 0)
                {
                    await RemoveAssignPipelineToUsers(childPipeline);
                }
                else if (updatePipelineDto.UserIds.Count > 0)
                {
                    await RemoveAssignPipelineToUsers(childPipeline);
                    await AssignPipelineToUsers(updatePipelineDto.UserIds, childPipeline);
                }
                // Update marks the child and its reachable graph as modified before the closing
                // save.
                _context.Pipelines.Update(childPipeline);
            }
            // This save commits any pending change left after the helper saves, including the
            // Update call.
            await _context.SaveChangesAsync();
        }

        private async Task AssignPipelineToUsers(List<Guid> userIds, Pipeline pipeline)
        {
            // One PipelineUser row is added per id, so a repeated id yields a repeated row. The
            // ids are not checked against existing users here.
            foreach (var userId in userIds)
            {
                var pipelineUser = new PipelineUser
                {
                    PipelineId = pipeline.Id,
                    UserId = userId
                };
                _context.PipelineUsers.Add(pipelineUser);
            }
            await _context.SaveChangesAsync();
        }

        private async Task RemoveAssignPipelineToUsers(Pipeline pipeline)
        {
            // ToList takes a snapshot so the loop can remove items from the collection it would
            // otherwise be enumerating. The following save applies the removals.
            foreach (var pipelineUser in pipeline.PipelineUsers.ToList())
            {
                pipeline.PipelineUsers.Remove(pipelineUser);
            }
            await _context.SaveChangesAsync();
        }

        private async Task AssignPipelineToTeams(List<Guid> teamIds, Pipeline pipeline)
        {
            // One PipelineTeam row is added per id, with the same per-id rule as users.
            foreach (var teamId in teamIds)
            {
                var pipelineTeam = new PipelineTeam
                {
                    PipelineId = pipeline.Id,
                    TeamId = teamId
                };
                _context.PipelineTeams.Add(pipelineTeam);
            }
            await _context.SaveChangesAsync();
        }

        private async Task RemoveAssignPipelineToTeams(Pipeline pipeline)
        {
            // The collection is copied before removal, as with users. Only links loaded with the
            // pipeline are removed.
            foreach (var pipelineTeam in pipeline.PipelineTeams.ToList())
            {
                pipeline.PipelineTeams.Remove(pipelineTeam);
            }
            await _context.SaveChangesAsync();
        }




    }
}
