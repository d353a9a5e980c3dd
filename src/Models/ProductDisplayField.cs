namespace obnora.Models;

public class ProductDisplayField : BaseModel
{
    public bool IsDisplayed { get; set; } = true;
    public string? Name { get; set; }
    public bool IsCustomField { get; set; }
    public int Index { get; set; }
    public Guid UserId { get; set; }
}
