/*
 * Reads, renames and deletes pipeline boards, and limits every lookup to boards whose pipeline
 * belongs to the signed-in user's account owner. Each public method starts from the scoped query
 * that AccountBoardsAsync builds, so a board id from another account gives the same 404 as a
 * missing one. Results go back in a ResponseType with a status code, a message and, on some
 * successes, data. Any exception becomes a 500. Rename and delete save the change first and then
 * write an audit log entry.
 */
using obnora.Configurations;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Repositories.GlobalModulesRepo;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public class PipelineBoardRepo : IPipelineBoardRepo
    {
        private readonly DatabaseContext _dbContext;
        private readonly ILogger<PipelineBoardRepo> _logger;
        private readonly IAuditLogRepo _auditLogRepo;
        private readonly IJwtToken _jwtToken;

        public PipelineBoardRepo(DatabaseContext dbContext, ILogger<PipelineBoardRepo> logger, IAuditLogRepo auditLogRepo, IJwtToken jwtToken)
        {
            _dbContext = dbContext;
            _logger = logger;
            _auditLogRepo = auditLogRepo;
            _jwtToken = jwtToken;
        }

        // Boards of the signed-in user's account: those of its owner's pipelines.
        private async Task<IQueryable<Board>> AccountBoardsAsync()
        {
            // The token's user id is mapped to its parent id, so users under the same owner see
            // the same boards.
            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(_jwtToken.ExtractUserId());
            // The query is returned without running it, and callers add Include, Where and
            // ordering before it reaches the database; the Any subquery keeps the ownership check
            // in the same SQL statement.
            return _dbContext.Boards.Where(b => _dbContext.Pipelines.Any(p => p.Id == b.PipelineId && p.UserId == parentId));
        }

        public async Task<ResponseType> GetPipelineBoards(Guid id)
        {
            ResponseType response = new ResponseType();
            try
            {
                // Loads each board with its pipeline and that pipeline's teams, sorted by Index so
                // boards come back in their stored position order.
                var result = await (await AccountBoardsAsync())
                    .Include(b => b.Pipeline)
                    .ThenInclude(p => p.PipelineTeams)
                    .Where(query => query.PipelineId == id)
                    .OrderBy(query => query.Index)
                    .ToListAsync();
                // A pipeline with no boards, an unknown pipeline and one from another account all
                // return 404 rather than an empty 200 list.
                if (result.Count == 0)
                {
                    response.StatusCode = 404;
                    response.Message = "No boards found against the provided deal id.";
                    return response;
                }
                response.StatusCode = 200;
                response.Message = "Boards fetched successfully!";
                response.Data = result;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // Prefers the inner exception's message, such as the database error inside an EF
                // Core update exception, and otherwise uses the outer one.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> GetBoardAsync(Guid id)
        {
            ResponseType response = new ResponseType();
            try
            {
                // Returns the board alone; unlike the list method, it adds no Include for the
                // pipeline or its teams.
                var result = await (await AccountBoardsAsync())
                    .Where(query => query.Id == id)
                    .FirstOrDefaultAsync();
                if (result == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No board found against the provided id.";
                    return response;
                }
                response.StatusCode = 200;
                response.Message = "Board fetched successfully!";
                response.Data = result;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> UpdateBoard(Guid id, PipelineBoardUpdateDto pipelineBoardUpdateDto)
        {
            ResponseType response = new ResponseType();
            try
            {
                var result = await (await AccountBoardsAsync()).FirstOrDefaultAsync(b => b.Id == id);
                if (result == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such PipelineBoard found!";
                    return response;
                }
                // Name is the only field copied from the DTO; all other board values stay as they
                // were loaded.
                result.Name = pipelineBoardUpdateDto.Name;

                // The board is already tracked from the query, and Update marks all of its
                // properties as modified for the save.
                _dbContext.Boards.Update(result);
                await _dbContext.SaveChangesAsync();

                // The audit entry is written only after the save succeeds, so a failed save leaves
                // no log; if the audit call throws, the rename stays saved but the caller gets a
                // 500.
                await _auditLogRepo.CreateAuditLog(null, "Update", "Board", "Updated board: " + pipelineBoardUpdateDto.Name, null, "Board", id);

                response.StatusCode = 200;
                response.Message = "Board updated successfully!";
                response.Data = result;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
        public async Task<ResponseType> DeleteBoard(Guid id)
        {
            ResponseType response = new ResponseType();
            try
            {
                var result = await (await AccountBoardsAsync()).FirstOrDefaultAsync(b => b.Id == id);
                if (result == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such Board found!";
                    return response;
                }

                // The name is copied before removal so the audit message can still include it
                // after the row is deleted.
                string boardName = result.Name;
                _dbContext.Boards.Remove(result);
                await _dbContext.SaveChangesAsync();

                // The audit entry uses the deleted board's id, and this response carries no Data.
                await _auditLogRepo.CreateAuditLog(null, "Delete", "Board", "Deleted board: " + boardName, null, "Board", id);

                response.StatusCode = 200;
                response.Message = "Board deleted successfully!";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
