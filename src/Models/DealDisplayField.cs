/*
 * A per-user setting for one deal field or column: whether and where it shows, and its sort,
 * default, mandatory and visibility flags.
 */
namespace obnora.Models;

public class DealDisplayField : BaseModel
{
    public bool IsDisplayed { get; set; } = true;
    public string? Name { get; set; }
    public bool IsCustomField { get; set; }
    /// <summary>
    /// Index and Sort are two separate int orderings; neither is derived from the other.
    /// </summary>
    public int Index { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public int Sort { get; set; }
    public bool IsDefault { get; set; }
    public bool IsShow { get; set; }
    public bool IsTableView { get; set; }
    public bool IsMandatory { get; set; }
    public bool Status { get; set; }
    public bool IsOwnerVisible { get; set; }
    public bool IsColumnDefault { get; set; }
}
