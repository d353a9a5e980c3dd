/*
 * Declares activity note CRUD; add and update use separate DTO types, and listing is paged with
 * search and a nullable integer sort code.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo;

public interface IActivityNotesRepo
{
    Task<ResponseType> AddNotes(AddActivityNoteDto dto);
    Task<ResponseType> UpdateNotes(Guid Id, UpdateActivityNoteDto dto);
    Task<ResponseType> DeleteNotes(Guid Id);
    Task<ResponseType> GetNotes(Guid ActivityId, PaginationFilter filter, string search, int? sortyBy);
}
