/*
 * A mail folder or label of an account, with item counts and message references as a string array.
 */
namespace obnora.Models;

public class Label : BaseModel
{
    public string? DisplayName { get; set; }
    public string? Color { get; set; }
    public int ChildFolderCount { get; set; }
    public int TotalItemCount { get; set; }
    public int UnreadItemCount { get; set; }
    public Guid EmailId { get; set; }
    public string[]? Messages { get; set; }
}
