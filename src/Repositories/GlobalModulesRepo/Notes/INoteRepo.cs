/*
 * Declares note update and deletion, where deletion also needs an action id and a type string.
 */
using obnora.DTO.Global;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.Notes;

public interface INoteRepo
{
    Task<ResponseType> UpdateNoteAsync(Guid id, NoteUpdateDto dto);

    Task<ResponseType> DeleteNoteAsync(Guid id, Guid actionId, string type);
}
