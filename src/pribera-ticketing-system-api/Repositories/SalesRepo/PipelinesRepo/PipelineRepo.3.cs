using System.Linq.Expressions;
using obnora.Database;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class PipelineRepo : IPipelineRepo
{
    public async Task<ResponseType> GetAllPipelinesAsync()
    {
        var _response = new ResponseType();
        
        try
        {
            // get users creds
            Guid userId = _jwt.ExtractUserId();
            Guid subUserId = Guid.Parse(userId.ToString());
            
            //Extract company Id through a helper methods..
            var helper = new ExtractParentId(_context); // take note of custom helper method
            Guid parentId = await helper.GetParentIdAsync(subUserId);
            
            var result = await _context.Pipelines
                .Include(x => x.Boards)
                .Include(x => x.Children)
                .ThenInclude(x => x.Boards)
                .Where(x => x.UserId == parentId)
                .Select(pipe => new
                {
                    pipelineId = pipe.Id,
                    name = pipe.Name,
                    ChildPipelines = pipe.Children
                        .Select(child => new
                        {
                            pipelineId = child.Id,
                            name = child.Name,
                            stages = child.Boards
                                .Select(cb => new { boardId = cb.Id, name = cb.Name }).ToList()
                        }).ToList(),
                    stages = pipe.Boards
                        .Select(board => new
                        {
                            stagedId = board.Id,
                            name = board.Name
                        }).ToList()
                })
                .ToListAsync();
            
            _response.StatusCode = 200;
            _response.Message = "Pipelines feteched successfully.";
            _response.Data = result;
        }
        catch (Exception ex)
        {
            _response.StatusCode = 500;
            _response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return _response;
    }

    public async Task<DynamicResponseType<UpdatePipelineBoardPositionResponse>>
        UpdatePipelineBoardPositionAsync(UpdatePipelineBoardPositionRequestDto updatePipelineBoardPositionRequestDto,
            Guid pipelineId)
    {
        var _response = new DynamicResponseType<UpdatePipelineBoardPositionResponse>();

        await using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            // get users creds
            Guid userId = _jwt.ExtractUserId();
            Guid subUserId = Guid.Parse(userId.ToString());

            //Extract company Id through a helper methods..
            var helper = new ExtractParentId(_context); // take note of custom helper method
            Guid parentId = await helper.GetParentIdAsync(subUserId);

            var pipelineExists = await _context.Pipelines
                .AnyAsync(p => (p.Id == pipelineId && p.UserId == parentId) ||
                               (p.UserId == parentId && p.Children.Any(c => c.Id == pipelineId)));

            if (!pipelineExists)
            {
                _response.StatusCode = 404;
                _response.Message = "Pipeline not found.";
                return _response;
            }

            // Load current boards for the pipeline
            var existing = await _context.Boards
                .Where(b => b.PipelineId == pipelineId)
                .ToListAsync();

            // Clear any invalid pipeline positions (e.g. 0 or conflicts)
            foreach (var board in existing)
            {
                board.PipelinePosition = 0;
            }

            await _context.SaveChangesAsync();

            // Step 2 — apply provided positions safely one by one
            foreach (var request in updatePipelineBoardPositionRequestDto.Boards)
            {
                var board = await _context.Boards
                    .FirstOrDefaultAsync(b => b.Id == request.BoardId && b.PipelineId == pipelineId);

                if (board is null) continue;

                board.PipelinePosition = request.PipelinePosition;

                // Small save per step → avoids unique constraint conflicts
                await _context.SaveChangesAsync();
            }

            // Commit everything
            await transaction.CommitAsync();

            // Preload boards to return
            var boards = await _context.Boards
                .Where(x => x.PipelineId == pipelineId)
                .OrderBy(x => x.PipelinePosition)
                .Select(x => new PipelineBoardResult(x.Id, x.Name))
                .ToListAsync();

            _response.Data = new UpdatePipelineBoardPositionResponse(pipelineId, boards);
            _response.StatusCode = 200;
            _response.Message = "Board positions updated.";
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            _response.StatusCode = 500;
            _response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return _response;
    }
}
