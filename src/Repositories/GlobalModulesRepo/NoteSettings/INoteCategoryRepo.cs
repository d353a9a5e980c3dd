/*
 * Declares asynchronous note category operations: add, update, delete, a paged searchable list, a
 * dropdown list and a template index change, each answering with a ResponseType.
 */
using obnora.DTO.Global.SettingDto.NoteSettings;
using obnora.DTO.Pagination;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.NoteSettings;

public interface INoteCategoryRepo
{
    Task<ResponseType> AddCategory(AddOrUpdateNoteCategoryDto dto);
    Task<ResponseType> UpdateCategory(Guid Id, AddOrUpdateNoteCategoryDto dto);
    Task<ResponseType> DeleteCategory(Guid Id);
    Task<ResponseType> GetNoteCategories(PaginationFilter paginationFilter, string search);
    Task<ResponseType> GetNoteCategoriesDDL();
    Task<ResponseType> UpdateNoteCategoryTemplateIndex(Guid templateId, int index);
}
