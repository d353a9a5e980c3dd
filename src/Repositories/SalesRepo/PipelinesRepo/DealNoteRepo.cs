using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealNoteDto;
using obnora.Models;
using obnora.Utils.Extensions;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    // The notes of a deal (Note rows with DealId), written on the deal's log; adding one may take the deal's ownership.
    public class DealNoteRepo(DatabaseContext context, IJwtToken jwt, IDealLogRepo dealLogRepo) : IDealNoteRepo
    {
        /// <summary>
        /// The deal must exist and not be soft-deleted, or the result is 404. The note and any
        /// ownership row go in one SaveChanges. The log entry is written after that save, so a log
        /// failure returns 500 even though the note is already stored.
        /// </summary>
        public async Task<ResponseType> AddNote(AddDealNoteDto dto)
        {
            try
            {
                var userId = jwt.ExtractUserId();
                // Guid.Parse throws on a null or malformed DealId, and the catch turns that into a
                // 500.
                var dealId = Guid.Parse(dto.DealId!);
                if (!await context.Deals.AnyAsync(d => d.Id == dealId && !d.IsDeleted)) return new ResponseType { StatusCode = 404, Message = "Deal not found." };
                var note = new Note { DealId = dealId, UserId = userId, Notes = dto.note };
                context.Notes.Add(note);
                // Ownership adds a DealUser only when the user is not already linked, so repeated
                // requests create no duplicate rows. The log text still says "took ownership"
                // whenever TakeOwnership is set.
                if (dto.TakeOwnership && !await context.DealUsers.AnyAsync(u => u.DealId == dealId && u.UserId == userId))
                    context.DealUsers.Add(new DealUser { DealId = dealId, UserId = userId });
                await context.SaveChangesAsync();
                await dealLogRepo.CreatDealLog(userId, dealId, dto.TakeOwnership ? "<div>added a note and took ownership</div>" : "<div>added a note</div>");
                return new ResponseType { StatusCode = 200, Message = "Note added successfully!", Data = note.Id };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        // sortBy 1: oldest first; otherwise newest first.
        public async Task<ResponseType> GetNotes(Guid dealId, PaginationFilter paginationFilter, string search, int? sortBy)
        {
            try
            {
                // The search is case-insensitive because both sides are lowered. A null or empty
                // search returns every note of the deal.
                var notes = context.Notes.Where(n => n.DealId == dealId && (string.IsNullOrEmpty(search) || n.Notes!.ToLower().Contains(search.ToLower())));
                notes = sortBy == 1 ? notes.OrderBy(n => n.CreatedAt) : notes.OrderByDescending(n => n.CreatedAt);
                var page = await notes.Select(n => new { n.Id, note = n.Notes, n.UserId, userName = n.User!.Name, n.CreatedAt, n.UpdatedAt })
                    .ToPageAsync(paginationFilter.PageSize, paginationFilter.PageNumber);
                return new ResponseType { StatusCode = 200, Message = "Notes fetched successfully!", Data = page };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        /// <summary>
        /// Only the note's author can edit it, and only notes tied to a deal qualify. A missing
        /// note and someone else's note both give the same 404.
        /// </summary>
        public async Task<ResponseType> EditNote(Guid Id, UpdateDealNoteDto dto)
        {
            try
            {
                var userId = jwt.ExtractUserId();
                var note = await context.Notes.FirstOrDefaultAsync(n => n.Id == Id && n.DealId != null && n.UserId == userId);
                if (note == null) return new ResponseType { StatusCode = 404, Message = "Note not found." };
                note.Notes = dto.Note;
                note.UpdatedAt = DateTime.UtcNow;
                await context.SaveChangesAsync();
                // The query required a DealId, so .Value cannot be null here.
                await dealLogRepo.CreatDealLog(jwt.ExtractUserId(), note.DealId!.Value, "<div>updated a note</div>");
                return new ResponseType { StatusCode = 200, Message = "Note updated successfully!" };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        /// <summary>
        /// This applies the same author-only rule as EditNote. The row is removed outright, not
        /// flagged.
        /// </summary>
        public async Task<ResponseType> DeleteNote(Guid Id)
        {
            try
            {
                var userId = jwt.ExtractUserId();
                var note = await context.Notes.FirstOrDefaultAsync(n => n.Id == Id && n.DealId != null && n.UserId == userId);
                if (note == null) return new ResponseType { StatusCode = 404, Message = "Note not found." };
                context.Notes.Remove(note);
                await context.SaveChangesAsync();
                // The removed entity still holds its DealId in memory, which lets the log be
                // written after the delete.
                await dealLogRepo.CreatDealLog(jwt.ExtractUserId(), note.DealId!.Value, "<div>deleted a note</div>");
                return new ResponseType { StatusCode = 200, Message = "Note deleted successfully!" };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }
    }
}
