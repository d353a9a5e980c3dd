/*
 * Note template: a name, optional text and list position, an access type, an optional category,
 * the owning user and an optional creator, plus join rows to teams and per-user settings rows.
 */
using obnora.Utils.Enums;
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class NoteTemplate : BaseModel, ITimezoneAware
{
    public string Name { get; set; } = string.Empty;
    public string? Note { get; set; }
    public NoteTemplateAccessType AccessType { get; set; }
    public int? Index { get; set; }
    public Guid? CategoryId { get; set; }
    public NoteCategory? Category { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public Guid? CreatedById { get; set; }
    public User? CreatedBy { get; set; }
    public ICollection<NoteTemplateTeam>? NoteTemplateTeams { get; set; }
    public ICollection<UserNoteTemplateSettings>? UserNoteTemplateSettings { get; set; }
}
