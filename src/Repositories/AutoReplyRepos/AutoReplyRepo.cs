/*
 * Keeps the first auto-reply model for the logged-in user's account. Categories carry a title,
 * trigger point, delay and a list of status conditions, and templates tie a title and body to one
 * pipeline inside a category. Each method resolves the account owner's id through ParentId, reads
 * or changes only rows stored under that id, and turns any exception into a 500 through Error.
 * Category titles are unique per account regardless of case, and CheckTemplate allows at most one
 * template per pipeline in a category. Deleting a category removes its conditions and templates
 * with it, while a category toggle moves only the templates the caller names.
 */
using obnora.Configurations;
using obnora.DTO;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.AutoReplyRepos
{
    // The first auto-reply implementation (api/old-implementation-auto-reply): categories with a trigger,
    // a delay and status conditions, and templates per pipeline in a category; all kept per account owner.
    public class AutoReplyRepo : IAutoReplyRepo
    {
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;

        public AutoReplyRepo(DatabaseContext context, IJwtToken jwt)
        {
            _context = context;
            _jwt = jwt;
        }

        /// <summary>
        /// Every row here is stored and filtered under this owner id rather than the caller's own
        /// user id.
        /// </summary>
        private async Task<Guid> ParentId() => await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());

        /// <summary>
        /// The inner exception's message is preferred when there is one.
        /// </summary>
        private static ResponseType Error(Exception ex) => new() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };

        /// <summary>
        /// Accepts anything TimeSpan.TryParse can read: "01:30" is one hour and thirty minutes, a
        /// bare "2" is two days, and null or blank fails.
        /// </summary>
        private static bool ValidDelay(string? delay) => TimeSpan.TryParse(delay, out _);

        #region Categories
        public async Task<ResponseType> GetCategoriesAsync()
        {
            try
            {
                var parentId = await ParentId();
                // Categories are sorted by title, and each comes with its conditions and a short
                // form of each template showing title, pipeline and active state.
                var categories = await _context.AutoReplyCategories
                    .Include(c => c.AutoReplyCategoryConditions)
                    .Include(c => c.AutoReplyTemplates)
                    .Where(c => c.UserId == parentId)
                    .OrderBy(c => c.Title)
                    .Select(c => new
                    {
                        c.Id, c.Title, c.TriggerPoint, c.ActionDelay, c.IsActive,
                        Conditions = c.AutoReplyCategoryConditions!.Select(x => new { x.Id, x.StatusKey, x.StatusValue }),
                        Templates = c.AutoReplyTemplates!.Select(t => new { t.Id, t.Title, t.PipelineId, t.IsActive })
                    })
                    .ToListAsync();
                if (!categories.Any())
                    return new ResponseType { StatusCode = 404, Message = "No categories found!" };
                return new ResponseType { StatusCode = 200, Message = "Categories fetched successfully", Success = true, Data = categories };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> GetCategoryAsync(Guid id)
        {
            try
            {
                var parentId = await ParentId();
                // Unlike the list, a single category is returned without its templates. An unknown
                // id and another account's id both give the same 404.
                var category = await _context.AutoReplyCategories
                    .Where(c => c.Id == id && c.UserId == parentId)
                    .Select(c => new
                    {
                        c.Id, c.Title, c.TriggerPoint, c.ActionDelay, c.IsActive,
                        Conditions = c.AutoReplyCategoryConditions!.Select(x => new { x.Id, x.StatusKey, x.StatusValue })
                    })
                    .FirstOrDefaultAsync();
                if (category == null)
                    return new ResponseType { StatusCode = 404, Message = "Category not found!" };
                return new ResponseType { StatusCode = 200, Message = "Category fetched successfully", Success = true, Data = category };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> CreateCategoryAsync(AutoReplyCategoryCreateRequest dto)
        {
            try
            {
                // Input is validated before any database work, so a blank title or unreadable
                // delay returns 400 at once.
                if (string.IsNullOrWhiteSpace(dto.Title) || !ValidDelay(dto.ActionDelay))
                    return new ResponseType { StatusCode = 400, Message = "Title and a valid action delay (hh:mm) are required." };
                var parentId = await ParentId();
                // The title check ignores case within the account, so "Follow up" clashes with
                // "follow up" and gives 409.
                if (await _context.AutoReplyCategories.AnyAsync(c => c.UserId == parentId && c.Title!.ToLower() == dto.Title.ToLower()))
                    return new ResponseType { StatusCode = 409, Message = "Category with this title already exists." };

                // A missing condition list gives a category with no conditions. Each given
                // condition is saved with the category in the single SaveChangesAsync below.
                var category = new AutoReplyCategory
                {
                    Title = dto.Title,
                    UserId = parentId,
                    TriggerPoint = dto.TriggerPoint,
                    ActionDelay = dto.ActionDelay,
                    AutoReplyCategoryConditions = (dto.AutoReplyCategoryConditionRequests ?? new List<AutoReplyCategoryCreateConditionRequest>())
                        .Select(c => new AutoReplyCategoryCondition { StatusKey = c.StatusKey, StatusValue = c.StatusValue }).ToList()
                };
                _context.AutoReplyCategories.Add(category);
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Category created successfully", Success = true, Data = new { category.Id } };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> UpdateCategoryAsync(Guid id, AutoReplyCategoryUpdateRequest dto)
        {
            try
            {
                // The same title and delay rules as creation apply, and they are checked before
                // the category is loaded.
                if (string.IsNullOrWhiteSpace(dto.Title) || !ValidDelay(dto.ActionDelay))
                    return new ResponseType { StatusCode = 400, Message = "Title and a valid action delay (hh:mm) are required." };
                var parentId = await ParentId();
                var category = await _context.AutoReplyCategories.Include(c => c.AutoReplyCategoryConditions)
                    .FirstOrDefaultAsync(c => c.Id == id && c.UserId == parentId);
                if (category == null)
                    return new ResponseType { StatusCode = 404, Message = "Category not found!" };
                // The category's own id is excluded, so keeping its title, or changing only its
                // case, passes this check.
                if (await _context.AutoReplyCategories.AnyAsync(c => c.UserId == parentId && c.Id != id && c.Title!.ToLower() == dto.Title.ToLower()))
                    return new ResponseType { StatusCode = 409, Message = "Category with this title already exists." };

                category.Title = dto.Title;
                category.TriggerPoint = dto.TriggerPoint;
                category.ActionDelay = dto.ActionDelay;
                category.UpdatedAt = DateTime.UtcNow;

                // conditions: kept ones are updated (by Id), missing ones removed, new ones (no known Id) added
                var requested = dto.AutoReplyCategoryConditionRequests ?? new List<AutoReplyCategoryConditionRequest>();
                var existing = category.AutoReplyCategoryConditions!.ToList();
                // For example, with existing conditions {1, 2} and a request of [2 with new
                // values, one with an unknown Id], condition 1 is removed, condition 2 is updated
                // in place, and a new condition is added.
                _context.AutoReplyCategoryConditions.RemoveRange(existing.Where(e => requested.All(r => r.Id != e.Id)));
                foreach (var r in requested)
                {
                    // A requested Id that matches no existing condition creates a new row. If two
                    // requests carry the same existing Id, that condition is updated twice and the
                    // last one wins.
                    var condition = existing.FirstOrDefault(e => e.Id == r.Id);
                    if (condition == null)
                        _context.AutoReplyCategoryConditions.Add(new AutoReplyCategoryCondition { AutoReplyCategoryId = id, StatusKey = r.StatusKey, StatusValue = r.StatusValue });
                    else
                    {
                        condition.StatusKey = r.StatusKey;
                        condition.StatusValue = r.StatusValue;
                    }
                }
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Category updated successfully", Success = true };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> DeleteCategoryAsync(Guid id)
        {
            try
            {
                var parentId = await ParentId();
                var category = await _context.AutoReplyCategories
                    .Include(c => c.AutoReplyCategoryConditions).Include(c => c.AutoReplyTemplates)
                    .FirstOrDefaultAsync(c => c.Id == id && c.UserId == parentId);
                if (category == null)
                    return new ResponseType { StatusCode = 404, Message = "Category not found!" };

                // Templates, conditions and the category are removed in one save, so the
                // category's templates do not outlive it.
                _context.AutoReplyTemplates.RemoveRange(category.AutoReplyTemplates!);
                _context.AutoReplyCategoryConditions.RemoveRange(category.AutoReplyCategoryConditions!);
                _context.AutoReplyCategories.Remove(category);
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Category deleted successfully", Success = true };
            }
            catch (Exception ex) { return Error(ex); }
        }

        // Switches the category on or off; the templates named in dto.Ids follow its new state.
        public async Task<ResponseType> ToggleCategoryAsync(Guid id, ToggleCategoryRequest dto)
        {
            try
            {
                var parentId = await ParentId();
                var category = await _context.AutoReplyCategories.Include(c => c.AutoReplyTemplates)
                    .FirstOrDefaultAsync(c => c.Id == id && c.UserId == parentId);
                if (category == null)
                    return new ResponseType { StatusCode = 404, Message = "Category not found!" };

                category.IsActive = !category.IsActive;
                // A null request or a null Ids list gives an empty list, so only the category
                // itself flips.
                var ids = dto?.Ids ?? new List<string>();
                // Ids are compared as strings with Guid.ToString(), which is the lowercase
                // hyphenated form. Ids of templates in other categories are ignored, because only
                // this category's templates are searched.
                foreach (var template in category.AutoReplyTemplates!.Where(t => ids.Contains(t.Id.ToString())))
                    template.IsActive = category.IsActive;
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = category.IsActive ? "Category activated" : "Category deactivated", Success = true, Data = new { category.IsActive } };
            }
            catch (Exception ex) { return Error(ex); }
        }
        #endregion

        #region Templates
        /// <summary>
        /// Templates of the category come sorted by title with their pipeline names. An unknown
        /// category, another account's category and an empty category all give the same 404.
        /// </summary>
        public async Task<ResponseType> GetTemplatesAsync(Guid categoryId)
        {
            try
            {
                var parentId = await ParentId();
                var templates = await _context.AutoReplyTemplates
                    .Where(t => t.AutoReplyCategoryId == categoryId && t.UserId == parentId)
                    .OrderBy(t => t.Title)
                    .Select(t => new { t.Id, t.Title, t.Body, t.PipelineId, Pipeline = t.Pipeline!.Name, t.IsActive, CategoryId = t.AutoReplyCategoryId })
                    .ToListAsync();
                if (!templates.Any())
                    return new ResponseType { StatusCode = 404, Message = "No templates found!" };
                return new ResponseType { StatusCode = 200, Message = "Templates fetched successfully", Success = true, Data = templates };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> GetTemplateAsync(Guid id)
        {
            try
            {
                var parentId = await ParentId();
                // A single template is returned without its pipeline name, unlike the list above.
                var template = await _context.AutoReplyTemplates
                    .Where(t => t.Id == id && t.UserId == parentId)
                    .Select(t => new { t.Id, t.Title, t.Body, t.PipelineId, t.IsActive, CategoryId = t.AutoReplyCategoryId })
                    .FirstOrDefaultAsync();
                if (template == null)
                    return new ResponseType { StatusCode = 404, Message = "Template not found!" };
                return new ResponseType { StatusCode = 200, Message = "Template fetched successfully", Success = true, Data = template };
            }
            catch (Exception ex) { return Error(ex); }
        }

        // a category holds one template per pipeline
        private async Task<ResponseType?> CheckTemplate(Guid parentId, Guid? id, AutoReplyTemplateUpdateRequest dto)
        {
            // The checks run in this order and the first failure is returned: 400 for a blank
            // title or body, 404 for a category or pipeline outside the account, and 409 for a
            // pipeline already used in the category.
            if (string.IsNullOrWhiteSpace(dto.Title) || string.IsNullOrWhiteSpace(dto.Body))
                return new ResponseType { StatusCode = 400, Message = "Title and body are required." };
            if (!await _context.AutoReplyCategories.AnyAsync(c => c.Id == dto.CategoryId && c.UserId == parentId))
                return new ResponseType { StatusCode = 404, Message = "Category not found!" };
            if (!await _context.Pipelines.AnyAsync(p => p.Id == dto.PipelineId && p.UserId == parentId))
                return new ResponseType { StatusCode = 404, Message = "Pipeline not found!" };
            // The template being updated is excluded so that it can keep its own pipeline and
            // category. On create, id is null and every template counts.
            if (await _context.AutoReplyTemplates.AnyAsync(t => t.Id != id && t.AutoReplyCategoryId == dto.CategoryId && t.PipelineId == dto.PipelineId))
                return new ResponseType { StatusCode = 409, Message = "This pipeline already has a template in this category." };
            return null;
        }

        public async Task<ResponseType> CreateTemplateAsync(AutoReplyTemplateUpdateRequest dto)
        {
            try
            {
                var parentId = await ParentId();
                var invalid = await CheckTemplate(parentId, null, dto);
                if (invalid != null) return invalid;

                // IsActive is not set here, so a new template keeps whatever default the model
                // gives it.
                var template = new AutoReplyTemplate
                {
                    UserId = parentId,
                    PipelineId = dto.PipelineId,
                    AutoReplyCategoryId = dto.CategoryId,
                    Title = dto.Title,
                    Body = dto.Body
                };
                _context.AutoReplyTemplates.Add(template);
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Template created successfully", Success = true, Data = new { template.Id } };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> UpdateTemplateAsync(Guid id, AutoReplyTemplateUpdateRequest dto)
        {
            try
            {
                var parentId = await ParentId();
                // Ownership is checked before validation, so an unknown or foreign id gives 404
                // even when the request is also invalid.
                var template = await _context.AutoReplyTemplates.FirstOrDefaultAsync(t => t.Id == id && t.UserId == parentId);
                if (template == null)
                    return new ResponseType { StatusCode = 404, Message = "Template not found!" };
                var invalid = await CheckTemplate(parentId, id, dto);
                if (invalid != null) return invalid;

                // Both pipeline and category may change, as long as CheckTemplate found no other
                // template for that pipeline in the target category.
                template.PipelineId = dto.PipelineId;
                template.AutoReplyCategoryId = dto.CategoryId;
                template.Title = dto.Title;
                template.Body = dto.Body;
                template.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Template updated successfully", Success = true };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> DeleteTemplateAsync(Guid id)
        {
            try
            {
                var parentId = await ParentId();
                var template = await _context.AutoReplyTemplates.FirstOrDefaultAsync(t => t.Id == id && t.UserId == parentId);
                if (template == null)
                    return new ResponseType { StatusCode = 404, Message = "Template not found!" };
                // Only the template row is removed, and its category and other templates stay as
                // they are.
                _context.AutoReplyTemplates.Remove(template);
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Template deleted successfully", Success = true };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> ToggleTemplateAsync(Guid id)
        {
            try
            {
                var parentId = await ParentId();
                var template = await _context.AutoReplyTemplates.FirstOrDefaultAsync(t => t.Id == id && t.UserId == parentId);
                if (template == null)
                    return new ResponseType { StatusCode = 404, Message = "Template not found!" };
                // Only this template flips, and the category's IsActive is left as it is.
                template.IsActive = !template.IsActive;
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = template.IsActive ? "Template activated" : "Template deactivated", Success = true, Data = new { template.IsActive } };
            }
            catch (Exception ex) { return Error(ex); }
        }
        #endregion
    }
}
