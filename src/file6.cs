using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using obnora.Context;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using obnora.Enums;
using obnora.Models;
using obnora.Services.PermissionRequestServices;
using obnora.Services.ScreenAccessServices;
using obnora.Utils;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Stage = obnora.Models.Stage;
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
                var fetchBoardDetailsFromDatabse = await _context.Boards.FirstOrDefaultAsync(query => query.Id == updatePipelineBoardPositionRequestDto.Boards.First().BoardId);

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

        /// <summary>
        /// Asynchronously updates the pipeline asynchronous.
        /// </summary>
        /// <param name="updatePipelineDto">The update pipeline dto.</param>
        /// <returns>update pipeline response type</returns>
        public async Task<ResponseType> UpdatePipelineAsync(UpdatePipelineDto updatePipelineDto)
        {

            var response = new ResponseType();

            //Initializing transaction object
            await using var transaction = await _context.Database.BeginTransactionAsync();


            try
            {

                /// inial flow 
                // Extracting parent ID from the token of the user loged in
                var userId = _jwt.ExtractUserId();
                Guid parentId = Guid.Empty;

                // Determine the Parent Id of the user loged in
                parentId = await new Helper.ExtractParentId(_context).GetParentIdAsync(userId);

                //Map request inputs into the Pipeline Model
                Pipeline pipelineObj = _mapper.Map<Pipeline>(updatePipelineDto);


                /// <summary>
                /// Addition to fetching pipeline from the deatbase
                /// </summary>

                var fetchPipeline = await _context.Pipelines.FirstOrDefaultAsync(pipeline => pipeline.Id == pipelineObj.Id);

                if (fetchPipeline is null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "Pipeline currently not available on the server!";

                    return response;
                }

                if (updatePipelineDto.IsBoardUpdated == true)
                {
                    List<Guid> teamBoardIdList = new();

                    // retrieving all board ids having the given pipeline id
                    teamBoardIdList = await _context.Boards.Where(query => query.PipelineId == pipelineObj.Id).Select(query => query.Id).ToListAsync();



                    foreach (var board in updatePipelineDto.UpdateBoradLists)
                    {
                        if (!teamBoardIdList.Contains((Guid)board.Id))
                        {
                            await transaction.RollbackAsync();
                            response.StatusCode = StatusCodes.Status404NotFound;
                            response.Message = "Board currently not available on the server!";

                            return response;
                        }

                        var fetchBoardDetails = await _context.Boards.FirstOrDefaultAsync(query => query.Id == board.Id);

                        if (board.IsBoardDeleted == true)
                        {
                            _context.Boards.Remove(fetchBoardDetails);
                            continue;
                        }

                        fetchBoardDetails.Name = board.Name ?? fetchBoardDetails.Name;
                        _context.Boards.Update(fetchBoardDetails);
                    }

                }
                /// converting the incomming data to proper time 

                // if user has passed timezone in the request body then do conversion
                if (updatePipelineDto.TimeZone == null)
                    pipelineObj.CreatedAt = null;

                else
                {
                    // convert the incomming create date
                    var incommingDateTime = TimeZoneInfo.FindSystemTimeZoneById(updatePipelineDto.TimeZone);
                    var convertedCreateDateTime = TimeZoneInfo.ConvertTime(updatePipelineDto.CreatedAt, incommingDateTime, TimeZoneInfo.Utc);

                    pipelineObj.CreatedAt = convertedCreateDateTime;
                }



                fetchPipeline.Name = updatePipelineDto.Name ?? fetchPipeline.Name;
                fetchPipeline.CreatedAt = pipelineObj.CreatedAt ?? fetchPipeline.CreatedAt;

                fetchPipeline.UpdatedBy = parentId;
                fetchPipeline.UpdatedAt = DateTime.UtcNow;

                _context.Pipelines.Update(fetchPipeline);

                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                response.StatusCode = StatusCodes.Status204NoContent;
                response.Message = "Pipeline updated successfully on the server!";


                return response;
            }
            catch (Exception exceptionObj)
            {
                await transaction.RollbackAsync();
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = $"{exceptionObj.InnerException?.Message ?? exceptionObj.Message}";
                return response;
            }
        }
    }
}
