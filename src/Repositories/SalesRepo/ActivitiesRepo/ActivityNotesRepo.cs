/*
 * Manages the notes attached to an activity: adding, deleting and updating them, and returning a
 * paged, searchable list for one activity. The acting user comes from the JWT. Each successful
 * write is saved first and then recorded through the activity log repository. The read path loads
 * all of the activity's notes with their users and converts their dates into the caller's timezone
 * and formats, which are also read from the token. It then maps the notes to view DTOs, filters,
 * sorts and pages them in memory. Failures are caught and returned as a ResponseType with status
 * 500 instead of being thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Models;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo;

public class ActivityNotesRepo : IActivityNotesRepo
{
    private readonly DatabaseContext _context;
    private readonly IJwtToken _jwt;
    private readonly IActivityLogsRepo _activityLogsRepo;
    private readonly ITimezoneHelper _timezoneHelper;

    public ActivityNotesRepo(
        DatabaseContext _context,
        IJwtToken _jwt,
        IActivityLogsRepo _activityLogsRepo,
        ITimezoneHelper _timezoneHelper
    )
    {
        this._context = _context;
        this._jwt = _jwt;
        this._activityLogsRepo = _activityLogsRepo;
        this._timezoneHelper = _timezoneHelper;
    }

    /// <summary>
    /// The ActivityId string goes through Guid.Parse, so a malformed id throws inside the try and
    /// comes back as a 500. The note is saved before the log entry is written, so if logging fails
    /// the note stays stored even though the response is a 500.
    /// </summary>
    public async Task<ResponseType> AddNotes(AddActivityNoteDto dto)
    {
        var response = new ResponseType();
        try
        {
            var authUserId = _jwt.ExtractUserId();

            var user = await _context.Users.FindAsync(authUserId);

            var newNote = new Note
            {
                ActivityId = Guid.Parse(dto.ActivityId),
                UserId = authUserId,
                Notes = dto.Note,
            };

            _context.Notes.Add(newNote);
            await _context.SaveChangesAsync();

            // ActivityId on the entity is nullable, but it was just set from the parsed Guid, so
            // Value is present here.
            await _activityLogsRepo.CreateActivityLog(authUserId, newNote.ActivityId.Value, "Created a note.");

            response.StatusCode = 200;
            response.Message = "Note added successfully.";
            return response;
        }
        catch (System.Exception ex)
        {
            // Prefers the inner exception's message, which for a wrapped database error is usually
            // the more specific text.
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }

    /// <summary>
    /// Looks the note up by its Id and returns 404 if it is absent. The entity object stays in
    /// memory after removal, so its ActivityId can still be read for the log entry.
    /// </summary>
    public async Task<ResponseType> DeleteNotes(Guid Id)
    {
        var response = new ResponseType();
        try
        {
            var authUserId = _jwt.ExtractUserId();

            var note = await _context.Notes.Where(x => x.Id == Id).FirstOrDefaultAsync();

            if (note == null)
            {
                response.StatusCode = 404;
                response.Message = "No such Note found!";
                return response;
            }

            _context.Notes.Remove(note);
            await _context.SaveChangesAsync();

            // If the stored note had no ActivityId, Value throws after the delete is already
            // saved, and the caller gets a 500 for a removal that did happen.
            await _activityLogsRepo.CreateActivityLog(authUserId, note.ActivityId.Value, "Deleted a note.");

            response.StatusCode = 200;
            response.Message = "Notes deleted successfully!";
            return response;

        }
        catch (System.Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }

    public async Task<ResponseType> GetNotes(Guid ActivityId, PaginationFilter paginationFilter, string search, int? sortBy)
    {
        var response = new ResponseType();
        try
        {
            var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

            // Extract user timezone and format preferences
            string userTimezone = _jwt.ExtractTimezone();
            string userDateFormat = _jwt.ExtractDateFormat();
            string userTimeFormat = _jwt.ExtractTimeFormat();

            // Fetch notes
            var notesList = await _context.Notes
                .AsNoTracking()
                .Include(n => n.User)
                .AsNoTracking()
                .Where(x => x.ActivityId == ActivityId)
                .OrderByDescending(x => x.CreatedAt)
                .ToListAsync();

            // Convert dates after fetching
            notesList.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

            // A missing User maps to an empty name, so the search below can lower-case UserName
            // without meeting null.
            var viewDto = notesList
                .Select(note => new ViewContactNotesDto()
                {
                    Id = note.Id,
                    UserName = note.User != null ? note.User.Name : "",
                    Note = note.Notes,
                    CreatedAt = note.CreatedAt,
                    UpdatedAt = note.UpdatedAt,
                    FormattedCreatedAt = note.FormattedCreatedAt,
                    FormattedUpdatedAt = note.FormattedUpdatedAt
                })
                .ToList();

            // This check runs before searching. An activity with no notes gives 404, while a
            // search that matches nothing still gives 200 with an empty page.
            if (!viewDto.Any())
            {
                response.StatusCode = 404;
                response.Message = "Notes not found.";
                return response;
            }
            // Matches case-insensitively by lower-casing both sides, against either the note text
            // or the author's name.
            if (!string.IsNullOrEmpty(search))
            {
                var searchName = search.ToLower();
                viewDto = viewDto
                    .Where(t => t.Note.ToLower().Contains(searchName) || t.UserName.ToLower().Contains(searchName))
                    .ToList();
            }
            // A sortBy of 2 gives newest first and any other value gives oldest first. A null
            // sortBy keeps the query's order, which is already newest first.
            if (sortBy.HasValue)
            {
                if (sortBy == 2)
                {
                    viewDto = viewDto
                        .OrderByDescending(t => t.CreatedAt).ToList();
                }
                else
                {
                    viewDto = viewDto
                        .OrderBy(t => t.CreatedAt).ToList();
                }
            }

            // Apply pagination
            var data = viewDto
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize);

            // The total is counted after search filtering. For example, 25 matches with PageNumber
            // 2 and PageSize 10 skip 10 and take 10, nextPage is true because 20 < 25, and
            // totalPages is Ceiling(2.5) = 3. The data sequence is deferred, so it is enumerated
            // when the response is serialized.
            var totalRecords = viewDto.Count;

            response.StatusCode = 200;
            response.Message = "Notes fetched successfully.";
            response.Data = new
            {
                nextPage = filter.PageNumber * filter.PageSize < totalRecords,
                previousPage = filter.PageNumber > 1,
                pageNumber = filter.PageNumber,
                pageSize = filter.PageSize,
                totalRecords = totalRecords,
                totalPages = (int)Math.Ceiling(totalRecords / (double)filter.PageSize),
                data = data,
            };
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }

    /// <summary>
    /// FindAsync returns a tracked entity, so the new text and the UTC UpdatedAt are written on
    /// save. Update marks the whole entity modified.
    /// </summary>
    public async Task<ResponseType> UpdateNotes(Guid Id, UpdateActivityNoteDto dto)
    {
        var response = new ResponseType();
        try
        {
            var authUserId = _jwt.ExtractUserId();

            var user = await _context.Users.FindAsync(authUserId);

            var note = await _context.Notes.FindAsync(Id);
            if (note == null)
            {
                response.StatusCode = 404;
                response.Message = "No such Note found!";
                return response;
            }

            note.Notes = dto.Note;
            note.UpdatedAt = DateTime.UtcNow;

            _context.Notes.Update(note);
            await _context.SaveChangesAsync();

            // The log entry is written only after the change is saved.
            await _activityLogsRepo.CreateActivityLog(authUserId, note.ActivityId.Value, "Updated a note.");

            response.StatusCode = 200;
            response.Message = "Notes updated successfully.";
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }
}
