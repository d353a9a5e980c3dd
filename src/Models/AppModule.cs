/*
 * Names an application module and places it by an integer Index.
 */
namespace obnora.Models;

public class AppModule : BaseModel
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
}
