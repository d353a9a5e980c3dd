namespace obnora.DTO.Global;

// PUT api/attachments/{id} (form): the new file, its description, and whose log records the change.
public class AttachmentUpdateDto
{
    public IFormFile File { get; set; } = null!;
    public string? Description { get; set; }
    public NoteActionType Type { get; set; }
    public Guid ActionId { get; set; }
}
