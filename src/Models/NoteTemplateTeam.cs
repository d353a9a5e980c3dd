/*
 * Join row linking one note template to one team, by ids and navigations.
 */
namespace obnora.Models;

public class NoteTemplateTeam : BaseModel
{
    public Guid NoteTemplateId { get; set; }
    public NoteTemplate? NoteTemplate { get; set; }
    public Guid TeamId { get; set; }
    public Team? Team { get; set; }
}
