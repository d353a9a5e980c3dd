/*
 * Named category that note templates can point at through CategoryId.
 */
namespace obnora.Models;

public class NoteCategory : BaseModel
{
    public string Name { get; set; } = string.Empty;
}
