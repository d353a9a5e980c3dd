/*
 * Updates or removes a note found by its key, then adds a log row saying what changed to the
 * contact or organization named by actionId. Both public methods stage their change and then call
 * Log, whose one SaveChangesAsync writes the note change and the log row together. A failure at
 * any step is caught and returned as a 500 ResponseType.
 */
using obnora.Configurations;
using obnora.DTO.Global;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.GlobalModulesRepo.Notes;

// Edits and removes the notes that ContactRepo.AddNote and OrganizationRepo.AddNote write, and logs the change
// on the contact's or organization's log (as AttachmentRepo does for attachments).
public class NoteRepo : INoteRepo
{
    private readonly DatabaseContext _context;
    private readonly IJwtToken _jwt;

    public NoteRepo(DatabaseContext context, IJwtToken jwt)
    {
        _context = context;
        _jwt = jwt;
    }

    public async Task<ResponseType> UpdateNoteAsync(Guid id, NoteUpdateDto dto)
    {
        var response = new ResponseType();
        try
        {
            var authUserId = _jwt.ExtractUserId();
            // FindAsync looks up by primary key and returns an entity the context already tracks
            // without running a query.
            var note = await _context.Notes.FindAsync(id);
            if (note == null)
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                response.Message = "No such note found against the provided id";
                return response;
            }

            note.Notes = dto.Note;
            note.UpdatedAt = DateTime.UtcNow;
            // This marks the note as modified, and nothing is written until Log saves.
            _context.Notes.Update(note);
            // The type's text is lowercased, so a value whose text is "Contact" is logged to the
            // contact log.
            await Log(authUserId, dto.Type.ToString().ToLower(), dto.ActionId, "Updated a note");

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "Note updated successfully!";
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = e.InnerException?.Message ?? e.Message;
            return response;
        }
    }

    public async Task<ResponseType> DeleteNoteAsync(Guid id, Guid actionId, string type)
    {
        var response = new ResponseType();
        try
        {
            var authUserId = _jwt.ExtractUserId();
            var note = await _context.Notes.FindAsync(id);
            if (note == null)
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                response.Message = "No such note found against the provided id";
                return response;
            }

            _context.Notes.Remove(note);
            // type is passed on unchanged and matched case-sensitively in Log, so "Contact" writes
            // no log row, yet the removal is still saved.
            await Log(authUserId, type, actionId, "Deleted a note");

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "Note removed successfully!";
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = e.InnerException?.Message ?? e.Message;
            return response;
        }
    }

    private async Task Log(Guid authUserId, string type, Guid actionId, string text)
    {
        // A type other than "contact" or "organization" adds no log row.
        switch (type)
        {
            case "contact":
                _context.ContactLogs.Add(new ContactLog { UserId = authUserId, ContactId = actionId, Text = text });
                break;
            case "organization":
                _context.OrganizationsLogs.Add(new OrganizationLog { UserId = authUserId, OrganizationId = actionId, Text = text });
                break;
        }
        // This is the only save in the class, so without it note edits and removals would not be
        // written.
        await _context.SaveChangesAsync();
    }
}
