/*
 * Per-user settings for one note template, holding that user's index for it.
 */
namespace obnora.Models;

public class UserNoteTemplateSettings : BaseModel
{
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public Guid NoteTemplateId { get; set; }
    public NoteTemplate? NoteTemplate { get; set; }
    public int? Index { get; set; }
}
