/*
 * Two read-only lookups for a sales pipeline, both querying the shared `_context` and returning a
 * `ResponseType` whose status is 200 with projected data, 404 when nothing matches, or 500 with
 * the exception message. `GetPipelineById` loads one pipeline with its boards, team ids and user
 * ids in a single call. `GetTeamsByPipeline` first resolves the caller through `_jwt` and
 * `ExtractParentId`, then lists the teams linked to the pipeline.
 */
using AutoMapper;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo
    {
        public async Task<ResponseType> GetPipelineById(Guid pipelineId)
        {
            var response = new ResponseType();
            try
            {
                // `AsNoTracking` keeps results out of the change tracker, and `AsSplitQuery` runs
                // the board, team and user collections as separate SQL queries rather than one
                // joined result.
                var data = await _context.Pipelines
                    .AsNoTracking()
                    .Include(p => p.Boards)
                    .Include(p => p.PipelineTeams)
                        .ThenInclude(pt => pt.Team)
                    .Where(p => p.Id == pipelineId)
                    .Select(p => new
                    {
                        id = p.Id,
                        name = p.Name,
                        boards = p.Boards
                        .Select(b => new
                        {
                            id = b.Id,
                            name = b.Name,
                            index = b.Index,
                            expectedTime = b.ExpectedTime,
                            color = b.Color
                        })
                        .OrderBy(b => b.index)
                        .ToList(),

                        teamIds = p.PipelineTeams.Select(pt => pt.TeamId).ToList(),
                        userIds = p.PipelineUsers.Select(pt => pt.UserId).ToList()
                    })
                    .AsSplitQuery()
                    .FirstOrDefaultAsync();

                // `FirstOrDefaultAsync` yields null when no pipeline has this id.
                if (data == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Pipeline not found.";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Pipeline fetched successfully.";
                response.Data = data;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // Uses the inner exception's message when there is one, otherwise the outer
                // message.
                response.Message = ex.InnerException?.Message ?? ex.Message;
            }
            return response;
        }

        public async Task<ResponseType> GetTeamsByPipeline(Guid pipelineId)
        {
            var response = new ResponseType();
            try
            {
                // If the extracted user id is not a valid GUID, `Guid.Parse` throws. A failure in
                // `GetParentIdAsync` also lands in the catch and returns 500.
                var userId = _jwt.ExtractUserId();
                Guid parsedOwnerUUID = Guid.Parse(userId.ToString());
                Guid ownerUUID = await new ExtractParentId(_context).GetParentIdAsync(parsedOwnerUUID);

                // Reading `x.Team.Name` inside `Select` makes the query join to the team table.
                var teams = await _context.PipelineTeams
                    .Include(x => x.Team)
                    .Where(x => x.PipelineId == pipelineId)
                    .Select(x => new { teamId = x.TeamId, name = x.Team.Name })
                    .ToListAsync();

                // An empty result gives 404, which covers both a pipeline with no teams and a
                // pipeline id that does not exist.
                if (!teams.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Teams not found.";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Teams feteched successfully.";
                response.Data = teams;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
            }
            return response;
        }
    }
}
