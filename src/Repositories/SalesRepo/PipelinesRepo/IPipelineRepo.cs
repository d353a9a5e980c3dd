/*
 * Declares pipeline-level operations: listing, creating, updating, pinning, cloning, reordering
 * and deleting pipelines, managing their boards and counting activities. The pipeline view and
 * board repositioning return typed DynamicResponseType results; the rest return ResponseType.
 */
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.Utils.Enums;
using static obnora.Utils.Enums.Pipelines;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public interface IPipelineRepo
    {
        Task<ResponseType> GetPipelines();

        /// <summary>
        /// One call combines paging, work mode, display type, activity type, search text and search
        /// mode; filter is nullable, so it can be omitted.
        /// </summary>
        Task<DynamicResponseType<PiplelineDisplayTypeResponse>> GetPipeline(PaginationFilter paginationFilter, Guid Id,WorkModes workMode, string displayType,
                                                                        string activityType, DealFilterBy? filter, string searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy);
        Task<ResponseType> CreatePipeline(PipelineCreateDto pipelineDto);

        Task<ResponseType> UpdatePipeline(UpdatePipelineDto updatePipelineDto);
        Task<ResponseType> EditpinPipeline(pinDto pinDto);
        Task<DynamicResponseType<UpdatePipelineBoardPositionResponse>> UpdateBoardPosition(Guid pipelineId, UpdatePipelineBoardPositionRequestDto updatePipelineBoardPositionRequestDto);

        Task<ResponseType> DeletePipeline(Guid Id);
        Task<ResponseType> ClonePipeline(Guid pipelineId);
        Task<ResponseType> PipeLineTeamsDDL(Guid pipelineId);
        Task<ResponseType> GetPipelineDetails(Guid pipelineId);
        /// <summary>
        /// Board update, delete and clone here take DTOs only, whereas IPipelineBoardRepo takes a
        /// separate id for its update and delete.
        /// </summary>
        Task<ResponseType> UpdateBoard(UpdateBoardDto dto);
        Task<ResponseType> DeleteBoard(DeleteBoardDto dto);
        Task<ResponseType> CloneBoard(CloneBoardDto dto);
        /// <summary>
        /// The two count queries differ in filters: one takes DealFilterBy, the other
        /// PipelineDealFilterBy plus a search query and search mode.
        /// </summary>
        Task<ResponseType> GetActivitiesCountAsync(Guid pipelineId, DealFilterBy? filter);
        Task<ResponseType> GetPipelineActivitiesCountAsync(Guid pipelineId, PipelineDealFilterBy? filter, string searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy);
        Task<ResponseType> PipelineDDL();
        /// <summary>
        /// Reordering accepts a list, so indexes for several pipelines can be sent in one call.
        /// </summary>
        Task<ResponseType> UpdatePipelineIndex(List<UpdatePiplelineDto> request);
    }
}
