/*
 * Manages auto-reply templates per pipeline for the logged-in user's account, and reports which
 * ticket-moving template each board of a pipeline sends. Every endpoint method gets the account
 * owner's id from the JWT through ParentId, limits all reads and writes to that id, and turns any
 * exception into a 500 through Error. Templates belong to one category per pipeline, which
 * CreateTemplateAsync finds or creates, and each template's conditions store a board id under
 * BoardKey. CheckTemplate runs before create and update and lets each board carry at most one
 * template per trigger within a pipeline. Toggling a category copies its new state onto all of its
 * templates.
 */
using obnora.Configurations;
using obnora.DTO.NewAr;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Enums;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.AutoReplyRepos
{
    // Auto-reply per pipeline (api/auto-reply): one ARCategory per pipeline and account, holding ARTemplates whose
    // conditions name the boards that trigger them. The deal code reads ArTemplates by PipelineId, TriggerPoint,
    // ArTemplateConditions.StatusValue (= board id), IsActive, Body and ActionDelay.
    public class AutoReplyNewRepo : IAutoReplyNewRepo
    {
        /// <summary>
        /// Every condition this repo creates uses this key, but the lookups here match on
        /// StatusValue alone.
        /// </summary>
        private const string BoardKey = "BoardId";
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;

        public AutoReplyNewRepo(DatabaseContext context, IJwtToken jwt)
        {
            _context = context;
            _jwt = jwt;
        }

        /// <summary>
        /// Rows are stored under the owner's id, while the caller's own id is kept only as
        /// CreatedById, so every query here filters by this value.
        /// </summary>
        private async Task<Guid> ParentId() => await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());

        /// <summary>
        /// The inner exception's message is preferred when there is one.
        /// </summary>
        private static ResponseType Error(Exception ex) => new() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };

        // The pipeline's boards, each with the template (if any) that a move to it sends: the front end hands the
        // template's body and delay on when it moves a ticket (MoveToBoardDto.TemplateBody/Delay).
        public async Task<ResponseType> GetTemplateBoardsAsync(Guid pipelineId)
        {
            try
            {
                var parentId = await ParentId();
                // Only TicketMoving templates are loaded, so a board that is linked only to
                // templates of other triggers shows no template.
                var templates = await _context.ArTemplates
                    .Include(t => t.ArTemplateConditions)
                    .Where(t => t.PipelineId == pipelineId && t.UserId == parentId && t.TriggerPoint == TriggerPointEnum.TicketMoving)
                    .ToListAsync();
                // Soft-deleted boards are left out, the rest come in Index order, and ownership is
                // checked through each board's pipeline.
                var boards = await _context.Boards
                    .Where(b => b.PipelineId == pipelineId && b.Pipeline!.UserId == parentId && !b.IsDeleted)
                    .OrderBy(b => b.Index)
                    .Select(b => new { b.Id, b.Name, b.Color, b.Index })
                    .ToListAsync();
                // The same 404 is returned for a pipeline with no live boards and for one that
                // belongs to another account.
                if (!boards.Any())
                    return new ResponseType { StatusCode = 404, Message = "No boards found for this pipeline!" };

                // Delay is ActionDelay in whole milliseconds, so "00:05:00" gives 300000. A stored
                // delay that TimeSpan.Parse cannot read throws, and the call returns 500.
                var data = boards.Select(b =>
                {
                    // If several loaded templates name the same board, the first one found is
                    // attached. Create and update through CheckTemplate refuse a second template
                    // of the same trigger on a board.
                    var t = templates.FirstOrDefault(x => x.ArTemplateConditions!.Any(c => c.StatusValue == b.Id));
                    return new
                    {
                        BoardId = b.Id, BoardName = b.Name, b.Color, b.Index,
                        Template = t == null ? null : new
                        {
                            t.Id, t.Title, t.Body, t.ActionDelay, t.TriggerPoint, t.IsActive,
                            Delay = (int)TimeSpan.Parse(t.ActionDelay).TotalMilliseconds
                        }
                    };
                });
                return new ResponseType { StatusCode = 200, Message = "Template boards fetched successfully", Success = true, Data = data };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> GetCategoriesAsync()
        {
            try
            {
                var parentId = await ParentId();
                // Each category comes with its pipeline's name and its templates sorted by title,
                // and each template lists the ids and names of the boards it is bound to.
                var categories = await _context.ArCategories
                    .Where(c => c.UserId == parentId)
                    .OrderBy(c => c.Pipeline.Name)
                    .Select(c => new
                    {
                        c.Id, c.PipelineId, Pipeline = c.Pipeline.Name, c.IsActive,
                        Templates = c.ArTemplates!.OrderBy(t => t.Title).Select(t => new
                        {
                            t.Id, t.Title, t.Body, t.ActionDelay, t.TriggerPoint, t.IsActive,
                            Boards = t.ArTemplateConditions!.Select(x => new { Id = x.StatusValue, x.Board.Name })
                        })
                    })
                    .ToListAsync();
                if (!categories.Any())
                    return new ResponseType { StatusCode = 404, Message = "No categories found!" };
                return new ResponseType { StatusCode = 200, Message = "Categories fetched successfully", Success = true, Data = categories };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> DeleteCategoryAsync(Guid id)
        {
            try
            {
                var parentId = await ParentId();
                // The templates and their conditions are loaded with the category so that all
                // three levels can be removed together.
                var category = await _context.ArCategories
                    .Include(c => c.ArTemplates!).ThenInclude(t => t.ArTemplateConditions)
                    .FirstOrDefaultAsync(c => c.Id == id && c.UserId == parentId);
                if (category == null)
                    return new ResponseType { StatusCode = 404, Message = "Category not found!" };

                // Conditions, templates and the category are marked for removal in that order and
                // written by the single SaveChangesAsync below.
                _context.ArTemplateConditions.RemoveRange(category.ArTemplates!.SelectMany(t => t.ArTemplateConditions!));
                _context.ArTemplates.RemoveRange(category.ArTemplates!);
                _context.ArCategories.Remove(category);
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Category deleted successfully", Success = true };
            }
            catch (Exception ex) { return Error(ex); }
        }

        // Switches the pipeline's auto-reply on or off: its templates follow, as the deal code checks only the template.
        public async Task<ResponseType> ToggleCategoryAsync(Guid id)
        {
            try
            {
                var parentId = await ParentId();
                var category = await _context.ArCategories.Include(c => c.ArTemplates)
                    .FirstOrDefaultAsync(c => c.Id == id && c.UserId == parentId);
                if (category == null)
                    return new ResponseType { StatusCode = 404, Message = "Category not found!" };

                // The new state is copied onto every template of the category, which overwrites
                // any earlier per-template toggle.
                category.IsActive = !category.IsActive;
                foreach (var template in category.ArTemplates!)
                    template.IsActive = category.IsActive;
                category.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = category.IsActive ? "Auto reply activated" : "Auto reply deactivated", Success = true, Data = new { category.IsActive } };
            }
            catch (Exception ex) { return Error(ex); }
        }

        // Checks the request: a valid delay, boards of the pipeline, none of them already taken by another template
        // of the same trigger (the deal code sends the first template that names the board).
        private async Task<ResponseType?> CheckTemplate(Guid pipelineId, Guid? id, ARTemplateUpdateRequest dto)
        {
            // Title and body must be non-blank, and ActionDelay must parse as a TimeSpan, for
            // example "00:10:00" for ten minutes.
            if (string.IsNullOrWhiteSpace(dto.Title) || string.IsNullOrWhiteSpace(dto.Body) || !TimeSpan.TryParse(dto.ActionDelay, out _))
                return new ResponseType { StatusCode = 400, Message = "Title, body and a valid action delay (hh:mm:ss) are required." };
            // Duplicates are dropped first so that the number of boards found can be compared with
            // the number of ids. For example, [A, A, B] becomes [A, B], and the query must then
            // find exactly 2 boards of this pipeline.
            var boardIds = dto.BoardIds.Distinct().ToList();
            if (!boardIds.Any() || await _context.Boards.CountAsync(b => b.PipelineId == pipelineId && boardIds.Contains(b.Id)) != boardIds.Count)
                return new ResponseType { StatusCode = 400, Message = "Please select boards of this pipeline." };
            // The template being updated is excluded from the clash check, and on create id is
            // null, so every existing condition counts. Only templates of the same pipeline and
            // trigger clash, so a board can still carry a template of a different trigger.
            if (await _context.ArTemplateConditions.AnyAsync(c => c.ARTemplateId != id && c.ArTemplate.PipelineId == pipelineId
                    && c.ArTemplate.TriggerPoint == dto.TriggerPoint && boardIds.Contains(c.StatusValue)))
                return new ResponseType { StatusCode = 409, Message = "A selected board already has an auto reply template." };
            // A null result means the request passed every check.
            return null;
        }

        public async Task<ResponseType> CreateTemplateAsync(ARTemplateCreateRequest dto)
        {
            try
            {
                // The caller is recorded as CreatedById, while ownership goes to parentId.
                var userId = _jwt.ExtractUserId();
                var parentId = await ParentId();
                // The pipeline is checked before CheckTemplate, so a pipeline of another account
                // gives 404 rather than a 400 for its boards.
                if (!await _context.Pipelines.AnyAsync(p => p.Id == dto.PipelineId && p.UserId == parentId))
                    return new ResponseType { StatusCode = 404, Message = "Pipeline not found!" };
                // The create request goes through the same checks as an update, with no template
                // to exclude.
                var invalid = await CheckTemplate(dto.PipelineId, null, dto);
                if (invalid != null) return invalid;

                // The pipeline's category is reused, or added if there is none. A new category and
                // the template are then written by the one SaveChangesAsync below.
                var category = await _context.ArCategories.FirstOrDefaultAsync(c => c.PipelineId == dto.PipelineId && c.UserId == parentId);
                if (category == null)
                {
                    category = new ARCategory { PipelineId = dto.PipelineId, UserId = parentId };
                    _context.ArCategories.Add(category);
                }
                // The new template starts with its category's active state and gets one BoardId
                // condition for each distinct board id.
                var template = new ARTemplate
                {
                    PipelineId = dto.PipelineId,
                    Title = dto.Title,
                    Body = dto.Body,
                    ActionDelay = dto.ActionDelay,
                    TriggerPoint = dto.TriggerPoint,
                    IsActive = category.IsActive,
                    UserId = parentId,
                    CreatedById = userId,
                    ARCategoryId = category.Id,
                    ArTemplateConditions = dto.BoardIds.Distinct().Select(b => new ARTemplateCondition { StatusKey = BoardKey, StatusValue = b }).ToList()
                };
                _context.ArTemplates.Add(template);
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Template created successfully", Success = true, Data = new { template.Id, CategoryId = category.Id } };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> UpdateTemplateAsync(Guid id, ARTemplateUpdateRequest dto)
        {
            try
            {
                var parentId = await ParentId();
                // The conditions are loaded so the board set can be changed by difference rather
                // than rebuilt from scratch.
                var template = await _context.ArTemplates.Include(t => t.ArTemplateConditions)
                    .FirstOrDefaultAsync(t => t.Id == id && t.UserId == parentId);
                if (template == null)
                    return new ResponseType { StatusCode = 404, Message = "Template not found!" };
                // The template's stored pipeline is used, because the request cannot move the
                // template to another pipeline.
                var invalid = await CheckTemplate(template.PipelineId, id, dto);
                if (invalid != null) return invalid;

                template.Title = dto.Title;
                template.Body = dto.Body;
                template.ActionDelay = dto.ActionDelay;
                template.TriggerPoint = dto.TriggerPoint;
                template.UpdatedAt = DateTime.UtcNow;
                // For example, with existing boards {A, B} and a request of [B, C], A's condition
                // is removed, B's is kept as it is, and C's is added.
                var boardIds = dto.BoardIds.Distinct().ToList();
                _context.ArTemplateConditions.RemoveRange(template.ArTemplateConditions!.Where(c => !boardIds.Contains(c.StatusValue)));
                foreach (var b in boardIds.Where(b => template.ArTemplateConditions!.All(c => c.StatusValue != b)))
                    _context.ArTemplateConditions.Add(new ARTemplateCondition { ARTemplateId = id, StatusKey = BoardKey, StatusValue = b });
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
                var template = await _context.ArTemplates.Include(t => t.ArTemplateConditions)
                    .FirstOrDefaultAsync(t => t.Id == id && t.UserId == parentId);
                if (template == null)
                    return new ResponseType { StatusCode = 404, Message = "Template not found!" };
                // The conditions and the template are removed in one save. The category stays,
                // even when this was its last template.
                _context.ArTemplateConditions.RemoveRange(template.ArTemplateConditions!);
                _context.ArTemplates.Remove(template);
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
                var template = await _context.ArTemplates.FirstOrDefaultAsync(t => t.Id == id && t.UserId == parentId);
                if (template == null)
                    return new ResponseType { StatusCode = 404, Message = "Template not found!" };
                // Only this template flips, and its category's IsActive is left unchanged. A later
                // ToggleCategoryAsync overwrites this value with the category's state.
                template.IsActive = !template.IsActive;
                template.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = template.IsActive ? "Template activated" : "Template deactivated", Success = true, Data = new { template.IsActive } };
            }
            catch (Exception ex) { return Error(ex); }
        }
    }
}
