/*
 * Creates a sales pipeline inside one database transaction. It either copies the boards of an
 * existing parent pipeline and moves that pipeline's deals onto the copies, or it builds boards
 * from the request. The new pipeline is stored under the parent id resolved from the caller's JWT
 * user id, and its index is one above the highest existing index. After the boards are saved,
 * access is granted to teams or users and the transaction is committed. An audit log entry is then
 * written. Any exception rolls back and returns 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Repositories.GlobalModulesRepo;
using obnora.Utils.Helper;

using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo
    {
        public async Task<ResponseType> CreatePipeline(PipelineCreateDto pipelineDto)
        {
            // Start the database transaction
            using var transaction = await this._context.Database.BeginTransactionAsync();

            var response = new ResponseType();

            try
            {

                // Rejects a request only when both lists are non-empty. Either list alone, or
                // neither, passes.
                if (pipelineDto.TeamIds != null && pipelineDto.TeamIds.Any() && pipelineDto.UserIds != null && pipelineDto.UserIds.Any())
                {
                    response.StatusCode = 409;

                    response.Message = "You cannot specify both users and teams at the same time. Please select either users or teams, but not both.";

                    return response;
                }

                var uid = this._jwt.ExtractUserId();

                // Guid.Parse throws if the extracted value is not a GUID. The catch block then
                // rolls back and returns 500.
                Guid userId = Guid.Parse(uid.ToString());

                ExtractParentId extractParentId = new ExtractParentId(_context);

                // The duplicate-name check and the parent-pipeline lookup are both scoped to this
                // id, and the new pipeline's UserId is set to it.
                Guid parentId = await extractParentId.GetParentIdAsync(userId);


                // Names must be unique only per owner, by exact match. The same name under a
                // different owner is allowed.
                var existsCondition = _context.Pipelines
                                            .Where(p => p.Name == pipelineDto.Name && p.UserId == parentId)
                                                .Any();

                if (existsCondition)
                {
                    response.StatusCode = 409;

                    response.Message = "Pipeline with the name '" + pipelineDto.Name + "' already exists!";


                    return response;
                }

                // Takes the highest Index across all pipelines of every owner. An empty table
                // yields 0, so the first pipeline gets 1. If the highest is 7, the new pipeline
                // gets 8.
                int pipelineLastIndex = await _context.Pipelines
                                                .OrderByDescending(x => x.Index)
                                                .Select(x => x.Index)
                                                .FirstOrDefaultAsync();

                var pipeline = new Pipeline();

                List<Deal> getAllDeals = new List<Deal>();

                Pipeline? msg = new Pipeline();

                if (pipelineDto.ParentPipelineId != null)
                {
                    // retrieve all the deals in the parent pipeline
                    pipeline = new Pipeline()
                    {
                        Name = pipelineDto.Name,
                        Index = ++pipelineLastIndex,
                        UserId = parentId,
                        ParentId = pipelineDto.ParentPipelineId
                    };



                    // The parent must belong to the same owner. If it is not found, msg stays null
                    // and the pipeline is still saved with ParentId set. The later branch then
                    // falls back to the boards in the request.
                    msg = await _context.Pipelines
                                    .Where(query => query.Id == pipelineDto.ParentPipelineId && query.UserId == parentId)
                                        .Include(query => query.Boards)
                                            .FirstOrDefaultAsync();

                    if (msg != null)
                    {
                        List<Guid> boardIds = msg.Boards.Select(query => query.Id).ToList();

                        // Board is included so each deal's board name can be matched against the
                        // copied boards below.
                        getAllDeals = await _context.Deals
                                            .Where(query => boardIds.Contains(query.BoardId))
                                                .Include(query => query.Board)
                                                        .ToListAsync();
                    }

                }
                else
                {
                    pipeline = new Pipeline()
                    {
                        Name = pipelineDto.Name,
                        Index = ++pipelineLastIndex,
                        UserId = parentId,
                    };
                }

                _context.Pipelines.Add(pipeline);

                // Saved first so that pipeline.Id is generated before boards reference it.
                await _context.SaveChangesAsync();

                Guid pipelineId = pipeline.Id;

                if (pipelineDto.ParentPipelineId != null && msg != null)
                {
                    foreach (var board in msg!.Boards)
                    {
                        // create a new board
                        var newBoard = new Board()
                        {
                            Index = board.Index,
                            Name = board.Name,
                            Color = board.Color,
                            PipelineId = pipelineId,
                            BoardType = board.BoardType,
                            ExpectedTime = board.ExpectedTime
                        };

                        _context.Boards.Add(newBoard);

                        // Each board is saved on its own so newBoard.Id exists before deals are
                        // pointed at it.
                        await _context.SaveChangesAsync();

                        // Deals are matched by board name, not id. If two parent boards share a
                        // name, their deals are reassigned at each such copy and end on the last
                        // one.
                        foreach (var deal in getAllDeals.Where(query => query.Board.Name == board.Name))
                        {
                            var retrieveDeal = await _context.Deals.FindAsync(deal.Id);

                            if (retrieveDeal != null)
                            {
                                // Deals are moved, not copied, so the parent pipeline's boards
                                // lose them.
                                retrieveDeal.BoardId = newBoard.Id;

                                _context.Deals.Update(retrieveDeal);

                                await _context.SaveChangesAsync();
                            }
                        }
                    }
                }
                else
                {
                    if (pipelineDto.Boards.Count > 0)
                    {
                        // add all the boards to the pipeline

                        foreach (var b in pipelineDto.Boards)
                        {
                            // int.Parse throws on a non-numeric ExpectedTime, which rolls back the
                            // whole creation.
                            var Board = new Board()
                            {
                                Index = b.index,
                                Name = b.Name,
                                Color = b.Color,
                                PipelineId = pipelineId,
                                BoardType = b.BoardType,
                                ExpectedTime = int.Parse(b.ExpectedTime)
                            };

                            _context.Boards.Add(Board);

                        }

                        // One save covers all request boards.
                        await _context.SaveChangesAsync();
                    }

                }

                // if the users have access to the pipeline, add the current user to the users array
                if (userId != parentId)
                {
                    // only add the current user if there are no teams attached
                    if (pipelineDto.TeamIds == null || pipelineDto.TeamIds.Any() == false)
                        (pipelineDto.UserIds ??= new List<Guid>()).Add(userId);
                }


                // Assign the pipeline to the team
                if (pipelineDto.TeamIds?.Any() == true)
                    await AssignPipelineToTeams(pipelineDto.TeamIds!, pipeline);

                // When the caller differs from the parent id and no teams were given, the caller
                // was appended above. For example, a request with users A and B ends up assigning
                // A, B and the caller.
                if (pipelineDto.UserIds?.Any() == true)
                    await AssignPipelineToUsers(pipelineDto.UserIds!, pipeline);

                response.StatusCode = 200;

                // Committed before the audit log call and before the success message is set.
                await transaction.CommitAsync();


                await _auditLogRepo.CreateAuditLog(userId, "Create", "Pipeline", $"Created pipeline: {pipelineDto.Name}", null, "Pipeline");

                response.Message = "Pipeline created successfully!";

                return response;

            }
            catch (Exception ex)
            {

                // Rollback the transaction if an error occurs
                await transaction.RollbackAsync();

                response.StatusCode = 500;

                // Only one level of inner exception is unwrapped; deeper messages are not shown.
                response.Message = ex.InnerException?.Message ?? ex.Message; // Return exception message

                return response;
            }

        }
    }
}
