/*
 * A user's event type name with its display color.
 */
namespace obnora.Models;

public class EventsType : BaseModel
{
    public string EventType { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public Guid UserId { get; set; }
}
