/*
 * Adds, edits, deletes and lists notes on deals by Guid; listing is paged, searchable and takes an
 * optional numeric sort code.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealNoteDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Services.Sales.Pipelines;

public interface IDealNoteService
{

    Task<ResponseType> AddNote(AddDealNoteDto dto);
    Task<ResponseType> EditNote(Guid Id, UpdateDealNoteDto dto);
    Task<ResponseType> DeleteNote(Guid Id);
    Task<ResponseType> GetNotes(Guid dealId, PaginationFilter paginationFilter, string search, int? sortBy);

}
