/*
 * Declares adding, paging, editing and deleting notes on a deal, each returning a ResponseType
 * asynchronously.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealNoteDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public interface IDealNoteRepo
    {
        Task<ResponseType> AddNote(AddDealNoteDto dto);
        /// <summary>
        /// Listing is scoped to one dealId; sortBy is nullable, so callers may leave ordering
        /// unset.
        /// </summary>
        Task<ResponseType> GetNotes(Guid dealId, PaginationFilter paginationFilter, string search, int? sortBy);
        Task<ResponseType> EditNote(Guid Id, UpdateDealNoteDto dto);
        Task<ResponseType> DeleteNote(Guid Id);
    }
}
