/*
 * Declares asynchronous note template operations; add and update take the same
 * AddOrUpdateNoteTemplate type, update also takes a Guid, and lists come paged with search or as a
 * dropdown.
 */
using obnora.DTO.Global.SettingDto.NoteSettings;
using obnora.DTO.Pagination;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.NoteSettings;

public interface INoteTemplateRepo
{
    Task<ResponseType> AddNoteTemplate(AddOrUpdateNoteTemplate dto);
    Task<ResponseType> UpdateNoteTemplate(Guid Id, AddOrUpdateNoteTemplate dto);
    Task<ResponseType> DeleteNoteTemplate(Guid Id);
    Task<ResponseType> GetNoteTemplates(PaginationFilter paginationFilter, string search);
    Task<ResponseType> GetNoteTemplatesDDL();
}
