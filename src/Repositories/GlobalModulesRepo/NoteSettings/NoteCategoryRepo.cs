/*
 * Keeps note categories with names that are unique regardless of case, lists them paged or as a
 * plain id-and-name list, and stores the signed-in user's own position for a note template.
 * Category reads and writes take no user filter. The template position is stored per user in
 * UserNoteTemplateSettings, after a check that the template belongs to the user or the parent id.
 * Every method catches exceptions into a 500 ResponseType, reports a missing row as 404, and
 * reports a name clash or a category still in use as 409.
 */
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO.Global.SettingDto.NoteSettings;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.GlobalModulesRepo.NoteSettings
{
    // Categories of note templates. A NoteCategory holds only its name, so the categories are one list for all.
    public class NoteCategoryRepo : INoteCategoryRepo
    {
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;

        /// <summary>
        /// The parameters have the same names as the fields, so "this." is what assigns the fields
        /// instead of assigning each parameter to itself.
        /// </summary>
        public NoteCategoryRepo(DatabaseContext _context, IJwtToken _jwt)
        {
            this._context = _context;
            this._jwt = _jwt;
        }

        public async Task<ResponseType> AddCategory(AddOrUpdateNoteCategoryDto dto)
        {
            try
            {
                // Both sides are lowercased, so adding "Follow-up" when "follow-up" already exists
                // gives 409.
                if (await _context.NoteCategories.AnyAsync(c => c.Name.ToLower() == dto.Name.ToLower()))
                    return new ResponseType { StatusCode = 409, Message = $"The name {dto.Name} already exist, please choose another name." };

                var category = new NoteCategory { Name = dto.Name };
                _context.NoteCategories.Add(category);
                await _context.SaveChangesAsync();
                // The new Id and Name are returned so the caller can use the category at once, for
                // example to select it in a list.
                return new ResponseType { StatusCode = 200, Message = "Note Category saved sucessfully!", Data = new { category.Id, category.Name } };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<ResponseType> UpdateCategory(Guid Id, AddOrUpdateNoteCategoryDto dto)
        {
            try
            {
                // The category is loaded with tracking, so the rename below is saved by
                // SaveChangesAsync.
                var category = await _context.NoteCategories.FirstOrDefaultAsync(c => c.Id == Id);
                if (category == null)
                    return new ResponseType { StatusCode = 404, Message = "Note Category not found!" };
                // The category's own Id is excluded, so renaming "follow-up" to "Follow-up"
                // passes, while taking another category's name in any case gives 409. This runs
                // after the 404 check, so an unknown Id never reports a clash.
                if (await _context.NoteCategories.AnyAsync(c => c.Id != Id && c.Name.ToLower() == dto.Name.ToLower()))
                    return new ResponseType { StatusCode = 409, Message = $"The name {dto.Name} already exist, please choose another name." };

                category.Name = dto.Name;
                category.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Note Category updated sucessfully!" };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<ResponseType> DeleteCategory(Guid Id)
        {
            try
            {
                var category = await _context.NoteCategories.FirstOrDefaultAsync(c => c.Id == Id);
                if (category == null)
                    return new ResponseType { StatusCode = 404, Message = "Note Category not found!" };
                // A category is kept while any note template points to it through CategoryId, so
                // those templates must be moved or removed first.
                if (await _context.NoteTemplates.AnyAsync(nt => nt.CategoryId == Id))
                    return new ResponseType { StatusCode = 409, Message = "Cannot delete this category, as note templates use it." };

                _context.NoteCategories.Remove(category);
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Note Category deleted successfully" };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<ResponseType> GetNoteCategories(PaginationFilter filter, string search)
        {
            try
            {
                // No tracking is needed, since these rows are only read.
                var query = _context.NoteCategories.AsNoTracking();
                // IsNullOrEmpty lets a whitespace-only search through, and it then keeps only
                // names that contain that whitespace.
                if (!string.IsNullOrEmpty(search))
                    query = query.Where(c => c.Name.ToLower().Contains(search.ToLower()));

                // The count is taken on the filtered query before paging, so TotalCount covers all
                // matching categories.
                var totalCount = await query.CountAsync();
                if (totalCount == 0)
                    return new ResponseType { StatusCode = 404, Message = "No Note categories found!" };

                // Sorting by name before Skip gives the pages a fixed order, and page 2 with size
                // 10 skips 10. CreatedAt and UpdatedAt are returned as stored, with no timezone
                // conversion.
                var categories = await query.OrderBy(c => c.Name)
                    .Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize)
                    .Select(c => new { c.Id, c.Name, c.CreatedAt, c.UpdatedAt })
                    .ToListAsync();
                // With 21 categories and size 10, TotalPages is ceil(2.1) = 3, and on page 3
                // HasNextPage is 30 < 21, which is false.
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Note Categories fetched successfully",
                    Data = new
                    {
                        PaginatedData = categories,
                        CurrentPage = filter.PageNumber,
                        PageSize = filter.PageSize,
                        TotalCount = totalCount,
                        TotalPages = (int)Math.Ceiling((double)totalCount / filter.PageSize),
                        HasPreviousPage = filter.PageNumber > 1,
                        HasNextPage = filter.PageNumber * filter.PageSize < totalCount
                    }
                };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<ResponseType> GetNoteCategoriesDDL()
        {
            try
            {
                // The list is not paged or filtered, is sorted by name, and carries only Id and
                // Name.
                var categories = await _context.NoteCategories.OrderBy(c => c.Name).Select(c => new { c.Id, c.Name }).ToListAsync();
                if (!categories.Any())
                    return new ResponseType { StatusCode = 404, Message = "No Note categories found!" };
                return new ResponseType { StatusCode = 200, Message = "Note categories fetch sucessfully", Data = categories };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        // The signed-in user's own place for a note template (NoteTemplateRepo.GetNoteTemplates orders by it).
        public async Task<ResponseType> UpdateNoteCategoryTemplateIndex(Guid templateId, int index)
        {
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(authUserId);
                // The template must belong to the user or to the id GetParentIdAsync returned for
                // them, and any other Id gives 404.
                if (!await _context.NoteTemplates.AnyAsync(nt => nt.Id == templateId && (nt.UserId == authUserId || nt.UserId == parentId)))
                    return new ResponseType { StatusCode = 404, Message = "Note Template not found!" };

                // The settings row for this user and template is created on first use and updated
                // after that.
                var setting = await _context.UserNoteTemplateSettings.FirstOrDefaultAsync(s => s.UserId == authUserId && s.NoteTemplateId == templateId);
                if (setting == null)
                    _context.UserNoteTemplateSettings.Add(new UserNoteTemplateSettings { UserId = authUserId, NoteTemplateId = templateId, Index = index });
                else
                {
                    // Only this template's index changes. The indexes of other templates are not
                    // shifted, and the value is stored as given.
                    setting.Index = index;
                    setting.UpdatedAt = DateTime.UtcNow;
                }
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Note Template index updated successfully" };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }
    }
}
