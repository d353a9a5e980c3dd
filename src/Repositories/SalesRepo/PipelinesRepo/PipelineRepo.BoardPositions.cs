using Helper = obnora.Utils.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Task = System.Threading.Tasks.Task;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo

    {

        /// <summary>
        /// Asynchronously updates the positions of pipeline boards.
        /// </summary>
        /// <param name="updatePipelineBoardPositionRequestDto">The DTO containing the updated board positions.</param>
        /// <param name="pipelineId">The ID of the pipeline.</param>
        /// <returns>A task representing the asynchronous operation, with a dynamic response containing the result.</returns>
        public async Task<DynamicResponseType<UpdatePipelineBoardPositionResponse>> UpdatePipelineBoardsPositionAsync(UpdatePipelineBoardPositionRequestDto updatePipelineBoardPositionRequestDto, Guid pipelineId)
        {
            var response = new DynamicResponseType<UpdatePipelineBoardPositionResponse>();

            // Begin a database transaction
            await using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                /// inial flow 
                // Extracting parent ID from the token of the user loged in
                var userId = _jwt.ExtractUserId();
                Guid parentId = Guid.Empty;

                // Determine the Parent Id of the user loged in
                parentId = await new Helper.ExtractParentId(_context).GetParentIdAsync(userId);

                // fetch baords
                var fetchBoardDetailsFromDatabse = await _context.Boards.FirstOrDefaultAsync(query => query.Id == updatePipelineBoardPositionRequestDto.Boards.First().BoardId && _context.Pipelines.Any(p => p.Id == pipelineId && p.UserId == parentId));

                if (fetchBoardDetailsFromDatabse is null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "No such board found on the server!";
                    return response;
                }

                foreach (var item in updatePipelineBoardPositionRequestDto.Boards)
                {
                    var fetchBoards = await _context.Boards.FirstOrDefaultAsync(query => query.Id == item.BoardId && query.PipelineId == pipelineId);
                    if (fetchBoards is null)
                    {
                        // If there's a mismatch, roll back the transaction and return a conflict response
                        await transaction.RollbackAsync();
                        response.StatusCode = StatusCodes.Status409Conflict;
                        response.Message = "There are conflicts with the provided board IDs; some of the provided board IDs are not in the current pipeline.";
                        return response;
                    }

                    // Update the board index to use the new position from the request data
                    fetchBoards.Index = item.BoardIndex;
                    _context.Boards.Update(fetchBoards);
                }

                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                response.StatusCode = StatusCodes.Status204NoContent;
                response.Message = "Pipeline boards position updated successfully!";

                return response;
            }
            catch (Exception exceptionObj)
            {
                await transaction.RollbackAsync();
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = exceptionObj.InnerException?.Message ?? exceptionObj.Message;
                return response;
            }


        }

    }
}
