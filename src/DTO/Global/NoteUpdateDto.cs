namespace obnora.DTO.Global;

// PUT api/notes/{id}: the new text, and whose log records the change.
public class NoteUpdateDto
{
    public string Note { get; set; } = string.Empty;
    public NoteActionType Type { get; set; }
    public Guid ActionId { get; set; }
}
