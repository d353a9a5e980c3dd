/*
 * Builds the pipeline list for the signed-in user's parent account: it resolves the user to a
 * parent id, queries that account's pipelines with one level of child pipelines and each one's
 * boards as stages, and returns them as anonymous objects inside a ResponseType. Any exception
 * becomes a 500 response instead of propagating.
 */
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using System.Linq.Expressions;
using obnora.DTO.Sales.PipelineDto;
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
            // Pipelines are filtered by this parent id, not the caller's own id.
            Guid parentId = await helper.GetParentIdAsync(subUserId);
            
            // Top-level stages expose "stagedId" while child stages expose "boardId", so clients
            // see different key names per level. Deeper descendants are not projected.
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
            
            // An account with no pipelines still gets 200 with an empty list.
            _response.StatusCode = 200;
            _response.Message = "Pipelines feteched successfully.";
            _response.Data = result;
        }
        catch (Exception ex)
        {
            _response.StatusCode = 500;
            // The inner message is preferred, since wrapped database errors usually carry the real
            // cause there. Data stays unset.
            _response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return _response;
    }

}
