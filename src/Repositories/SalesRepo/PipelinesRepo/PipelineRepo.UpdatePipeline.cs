/*
 * Updates one pipeline owned by the caller's parent account inside a single database transaction.
 * The request is checked first, then the pipeline is loaded with its boards, children and
 * assignments, renamed, and its boards are edited, removed and added. User and team assignments
 * are cleared and rebuilt, and child pipelines receive the same update. An exception rolls back
 * the transaction and returns 500; success commits and then writes an audit log entry.
 */
using Helper = obnora.Utils.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Services;
using obnora.Utils;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class PipelineRepo: IPipelineRepo
{
    public async Task<ResponseType> UpdatePipeline(UpdatePipelineDto updatePipelineDto)
    {
        var userId = _jwt.ExtractUserId();

        var extractParentId = new Helper.ExtractParentId(_context);
        // Ownership checks below compare against this parent id, not against the caller's own id.
        var parentId = await extractParentId.GetParentIdAsync(Guid.Parse(userId.ToString()));

        var response = new ResponseType();
        // Runs before the transaction opens, so a request naming both teams and users fails
        // without touching the database; empty lists count as absent.
        if (updatePipelineDto.TeamIds != null && updatePipelineDto.TeamIds.Any() &&
            updatePipelineDto.UserIds != null && updatePipelineDto.UserIds.Any())
        {
            response.StatusCode = 409;
            response.Message =
                "You cannot specify both users and teams at the same time. Please select either users or teams, but not both.";
            return response;
        }
        
        await using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            // Matching on both id and owner means a pipeline belonging to another parent returns
            // 404 rather than being edited.
            var pipeline = await _context.Pipelines
                .Include(x => x.Boards)
                .Include(x => x.Children)
                .Include(x => x.PipelineTeams)
                .Include(x => x.PipelineUsers)
                .Where(x => x.Id == updatePipelineDto.PipelineId && x.UserId == parentId)
                .FirstOrDefaultAsync();

            if (pipeline == null)
            {
                response.StatusCode = 404;
                response.Message = "No such pipeline found!";
                return response;
            }

            // Check for existing pipeline with same name
            var existingDeal = _context.Pipelines.Where(p =>
                p.Name == updatePipelineDto.Name &&
                p.UserId == parentId &&
                p.Id != updatePipelineDto.PipelineId).Any();

            // The query excludes the pipeline's own id, so resubmitting its current name is not a
            // conflict.
            if (existingDeal)
            {
                response.StatusCode = 409;
                response.Message = $"Pipeline with the name '{updatePipelineDto.Name}' already exists!";
                return response;
            }
            
            pipeline.Name = updatePipelineDto.Name;
            pipeline.UpdatedAt = DateTime.UtcNow;
            _context.Pipelines.Update(pipeline);
            
            var pipelineBoards = pipeline.Boards.Select(query => query.Id).ToList();
            var dealsWithBoards = await _context.Deals
                .AsNoTracking()
                .Where(d => pipelineBoards.Contains(d.BoardId)) // Filter for deals in the current pipeline
                .Include(d => d.DealTeams)
                .Include(d => d.DealUsers)
                .Select(query => query.Id) // Select only the necessary fields
                .ToListAsync();
            // An empty board list skips all board work and leaves the existing boards unchanged.
            if (updatePipelineDto.Boards.Any())
            {
                var existingBoardIds = pipeline.Boards.Select(x => x.Id).ToList();
                foreach (var b in updatePipelineDto.Boards)
                {
                    // Requiring the board to belong to this pipeline means ids from other
                    // pipelines are ignored; new entries carry Guid.Empty and match nothing.
                    var board = await _context.Boards.FirstOrDefaultAsync(x => x.Id == b.Id && x.PipelineId == pipeline.Id);
                    if (board != null)
                    {
                        board.Name = b.Name;
                        board.Index = b.index;
                        board.Color = b.Color;
                        _context.Boards.Update(board);
                    }
                }
                await _context.SaveChangesAsync();
                var updatedRequestBoardsIds = updatePipelineDto.Boards.Select(x => x.Id).ToList();
                // For example, existing boards {A, B, C} and request boards {A, C, Empty} give {B}
                // to remove.
                var BoardIdsToRemoveIds =
                    existingBoardIds.Except(updatedRequestBoardsIds).ToList();
                var boardsToRemove =
                    pipeline.Boards.Where(query => BoardIdsToRemoveIds.Contains(query.Id)).ToList();
                foreach (var boardToRemove in boardsToRemove)
                {
                    // This detaches the board from the loaded Boards collection; what that does on
                    // save depends on how the relationship is configured.
                    pipeline.Boards.Remove(boardToRemove);
                }

                
                // Only entries without an id are new, and entries with index 999999 are skipped; a
                // non-numeric ExpectedTime makes int.Parse throw, which rolls back everything.
                var boardsToAdd = updatePipelineDto.Boards.Where(b => b.Id == Guid.Empty && b.index != 999999).ToList();
                if (boardsToAdd.Any())
                {
                    foreach (var boardDto in boardsToAdd)
                    {
                        var newBoard = new Board
                        {
                            Index = boardDto.index,
                            Name = boardDto.Name,
                            Color = boardDto.Color,
                            PipelineId = pipeline.Id,
                            ExpectedTime = int.Parse(boardDto.ExpectedTime),
                        };
                        _context.Boards.Add(newBoard);
                        // Each new board is saved as soon as it is added, inside the same
                        // transaction.
                        await _context.SaveChangesAsync(); // Save new boards after adding them
                    }
                }
                
                // Update existing boards in a separate loop
                foreach (var boardDto in updatePipelineDto.Boards)
                {
                    // This second pass also sets ExpectedTime, which the first loop does not;
                    // boards created above still have Guid.Empty in the request, so they are not
                    // matched here.
                    var boardQ = await _context.Boards.FirstOrDefaultAsync(query => query.Id == boardDto.Id && query.PipelineId == pipeline.Id);
                    if (boardQ is not null)
                    {
                        boardQ.ExpectedTime = int.Parse(boardDto.ExpectedTime);
                        boardQ.Name = boardDto.Name;
                        boardQ.Color = boardDto.Color;
                        boardQ.Index = boardDto.index;
                        _context.Boards.Update(boardQ);
                        await _context.SaveChangesAsync(); // Save updated board after modifying
                    }
                }
            }
            
            // Assignments are always cleared first, so a request with neither teams nor users
            // leaves the pipeline unassigned.
            await RemoveAssignPipelineToUsers(pipeline);
            await RemoveAssignPipelineToTeams(pipeline);
            
            if (updatePipelineDto.TeamIds is not null && updatePipelineDto.TeamIds.Count > 0)
            {
                await AssignPipelineToTeams(updatePipelineDto.TeamIds, pipeline);
            }

            if (updatePipelineDto.UserIds is not null && updatePipelineDto.UserIds.Count > 0)
            {
                await AssignPipelineToUsers(updatePipelineDto.UserIds, pipeline);
            }

            // Update child pipelines if any exist
            if (pipeline.Children.Any())
            {
                // Children receive the same request, including its name and boards.
                await UpdateChildPipelines(pipeline.Id, updatePipelineDto);
            }

            response.StatusCode = 200;
            // The audit entry is written only after the commit succeeds.
            await transaction.CommitAsync();
            await _auditLogRepo.CreateAuditLog(userId, "Update", "Pipeline",
                $"Updated pipeline: {updatePipelineDto.Name}", null, "Pipeline", updatePipelineDto.PipelineId);
            response.Message = "Pipeline updated successfully!";
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            response.StatusCode = 500;
            // The inner exception's message is preferred, since database errors usually carry
            // their detail there.
            response.Message = ex.InnerException?.Message ?? ex.Message; // Handle error gracefully
        }

        return response;
    }
}
