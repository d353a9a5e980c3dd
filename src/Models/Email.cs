/*
 * A connected mail account. It holds login, IMAP and SMTP endpoints, access type, receipt flags,
 * provider and tokens. It links to the owning user, creator, optional pipeline and signature, plus
 * shared teams, messages, closed messages and labels.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models;

public class Email : BaseModel
{
    public string UserEmail { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? IMAPServer { get; set; }
    /// <summary>
    /// IMAPPort and SMTPPort are plain ints, 0 when unset.
    /// </summary>
    public int IMAPPort { get; set; }
    public string? SMTPServer { get; set; }
    public int SMTPPort { get; set; }
    /// <summary>
    /// Defaults to true, so a new account uses SSL unless turned off.
    /// </summary>
    public bool UseSSL { get; set; } = true;
    public EmailAccessType AccessType { get; set; }
    public bool IsDeliveryReceipt { get; set; }
    public bool IsReadReceipt { get; set; }
    public string? EmailServiceProvider { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public bool IsConnected { get; set; }
    public Guid UserId { get; set; }
    public Guid? CreatedById { get; set; }
    /// <summary>
    /// Ties the CreatedBy navigation to CreatedById; UserId has no navigation of its own here.
    /// </summary>
    [ForeignKey("CreatedById")]
    public User? CreatedBy { get; set; }
    public Guid? PipelineId { get; set; }
    public Pipeline? Pipeline { get; set; }
    public EmailSignature? EmailSignature { get; set; }
    public ICollection<EmailTeam>? EmailTeams { get; set; }
    public ICollection<EmailMessage>? Messages { get; set; }
    public ICollection<ClosedMessage>? ClosedMessages { get; set; }
    public ICollection<Label>? Labels { get; set; }
}
