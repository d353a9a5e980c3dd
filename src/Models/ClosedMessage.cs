/*
 * Marks a message id under an Email as closed or open. The id is capped at 5000 characters.
 */
using MailKit;
using System.ComponentModel.DataAnnotations;

namespace obnora.Models;

public class ClosedMessage : BaseModel
{
    [StringLength(5000)]
    public string? MessageId { get; set; }
    public bool IsClosed { get; set; }
    public Guid EmailId { get; set; }
    public Email? Email { get; set; }
}
