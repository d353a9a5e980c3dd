/*
 * Declares the deal operations behind pipeline boards: contact and organization dropdowns and
 * creation, deal reads, creation, update, positioning, board moves, closing, tagging, ownership
 * and deletion. Reads and board-related writes return typed DynamicResponseType results, several
 * writes return dynamic, and the rest return ResponseType, so callers must handle each method's
 * own result shape.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.DTO.Sales.PipelineDto.DealTag;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using syreren.DTO;
using System.Net.Http;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public interface IDealRepo
    {
        Task<ResponseType> GetContactDropdownData(GetContactListDto dto);
        Task<ResponseType> GetOrganizationDropdownData(GetOrganizationListDto dto);
        Task<ResponseType> AddContactWithDealAsync(ContactSetDto dto);
        Task<ResponseType> AddOrganizationWithDealAsync(OrganizationSetDto dto);
        Task<DynamicResponseType<IEnumerable<GetDealResponseDto>>> GetAll(Guid pipelineId);
        Task<DynamicResponseType<GetDealResponseDto>> GetById(Guid dealId, Guid pipelineId);
        /// <summary>
        /// Board listing is paged and narrowed by many filters in one call; filterBy and
        /// showAllClosed are nullable, so those filters can be left unset.
        /// </summary>
        Task<DynamicResponseType<Utils.Extensions.PaginatedResult<PipelineBoardDeals>>> GetDealsByBoardId(PaginationFilter filter, Guid boardId, string activityType, DealFilterBy? filterBy,
                                                                                         string searchQuery, Guid pipelineId, Utils.Enums.Pipelines.WorkModes workMode,
                                                                                         TicketPriorityStatusEnum ticketPriority, PipelineDealFilterBy pipelineDealFilterBy
                                                                                         , PipelineDealSearchFilterBy pipelineDealSearchFilterBy, bool? showAllClosed);
        Task<DynamicResponseType<DeleteDealResponseType>> MoveToBoard(
            DTO.Sales.PipelineDto.BoardsDto.Request.MoveToBoardDto moveToBoardDto);
        /// <summary>
        /// KeepInClosedAsync, UpdateTicketContact, CreateDeal and UpdateDeal return dynamic, so
        /// their result members are resolved only at run time.
        /// </summary>
        Task<dynamic> KeepInClosedAsync(DTO.KeepInClosedRequest request);
        Task<dynamic> UpdateTicketContact(Guid ticketId, DTO.UpdateTicketContactDto updateTicketContactDto);
        Task<dynamic> CreateDeal(CreateDealRequestDto createDealRequestDto);
        Task<dynamic> UpdateDeal(Guid dealId,UpdateDealRequestDto updateDealRequest);
        /// <summary>
        /// Repositioning takes the pipeline id separately from the request DTO.
        /// </summary>
        Task<DynamicResponseType<UpdateDealPositionResponse>> UpdateDealPosition(Guid pipelineId, UpdateDealPositionRequestDto updateDealPositionRequestDto);
        Task<DynamicResponseType<DeleteDealResponseType>> DeleteDeal(Guid dealId);
        Task<ResponseType> AddDealTag(AddDealTagDto tagDto);
        Task<ResponseType> UpdateDealDate(Guid dealId, DateTime datetime);
        Task<ResponseType> UpdateDealDisplayFields(List<UpdateDisplayFields> dto);
        Task<ResponseType> UpdateDealTakeOwnership(TakeDealOwnershipDto dto);
        /// <summary>
        /// CloseDealAsync and CloseDeal take the same CloseDealRequestDto; their signatures differ
        /// only by name.
        /// </summary>
        Task<ResponseType> CloseDealAsync(CloseDealRequestDto dto);
        Task<ResponseType> CloseDeal(CloseDealRequestDto dto); // CloseDealController
    }
}
