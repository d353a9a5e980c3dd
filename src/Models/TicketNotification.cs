/*
 * Notification row carrying only a user id beyond BaseModel's members.
 */
namespace obnora.Models;

public class TicketNotification : BaseModel
{
    public Guid UserId { get; set; }
}
