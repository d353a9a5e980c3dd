/*
 * Holds one deal or ticket on a board, with its name, amount, priority and contact details. It
 * also keeps linked email thread ids, response and closing times, and its place among other deals
 * by Index. A deal belongs to a user and a board and may link to an organization, deal type,
 * product and contact. It also links to teams, users, notes, attachments, tags, logs, reasons and
 * messages. Moves are tracked through MovedFromId and MovedAt.
 */
using obnora.Utils.Enums;
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models;

public class Deal : BaseModel, ITimezoneAware
{
    /// <summary>
    /// Name and UserId use both the required modifier and the Required attribute. The modifier
    /// forces every object initializer to set them, and the attribute applies to validation.
    /// </summary>
    [Required]
    [StringLength(250)]
    public required string Name { get; set; }
    [Required]
    public Guid BoardId { get; set; }
    [Required]
    public required Guid UserId { get; set; }
    public double? Amount { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? ClosingDate { get; set; }
    [StringLength(20)]
    public string? CountryCode { get; set; }
    [StringLength(60)]
    public string? TicketId { get; set; }
    [StringLength(50)]
    public string? PhoneNumber { get; set; }
    [StringLength(5000)]
    public string Description { get; set; } = string.Empty;
    public TicketPriorityStatusEnum TicketPriority { get; set; }
    public int Index { get; set; }
    public Guid? OrganizationId { get; set; }
    [ForeignKey("OrganizationId")]
    public Organization? Organization { get; set; }
    /// <summary>
    /// MovedFromId is nullable, while MovedAt defaults to construction time. A new deal therefore
    /// has a move time even with no previous board.
    /// </summary>
    public Guid? MovedFromId { get; set; }
    public DateTime MovedAt { get; set; } = DateTime.UtcNow;
    public bool HasNewMessage { get; set; }
    [StringLength(1000)]
    public string LinkedMessageId { get; set; } = string.Empty;
    [StringLength(1000)]
    public string LinkedConversationId { get; set; } = string.Empty;
    [StringLength(1000)]
    public string LinkedFolderId { get; set; } = string.Empty;
    /// <summary>
    /// TicketCreatedAt is nullable, yet it still defaults to the UTC time at construction.
    /// </summary>
    public DateTime? TicketCreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Board is referenced twice, so each navigation names its key column with a ForeignKey
    /// attribute.
    /// </summary>
    [ForeignKey("MovedFromId")]
    public Board? MovedFrom { get; set; }
    [ForeignKey("BoardId")]
    public Board Board { get; set; } = null!;
    public Guid? DealTypeId { get; set; }
    [ForeignKey("DealTypeId")]
    public DealType? DealType { get; set; }

    public User? User { get; set; }
    public ICollection<Note>? Notes { get; set; }
    public ICollection<Attachment>? Attachments { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? ContactId { get; set; }
    public Contact? Contact { get; set; }
    public bool IsResponded { get; set; }
    public DateTime? FirstResponseTime { get; set; }
    public DateTime? TicketClosedAt { get; set; }
    public string? Recipient { get; set; }
    public string? Remarks { get; set; }
    public ICollection<DealTeam>? DealTeams { get; set; }
    public ICollection<DealUser>? DealUsers { get; set; }
    public ICollection<ContactDeal>? ContactDeals { get; set; }
    public ICollection<Activity>? Activities { get; set; }
    public ICollection<DealCustomField>? DealCustomFields { get; set; }
    public ICollection<DealTag>? DealTags { get; set; }
    public ICollection<DealLog>? DealLogs { get; set; }
    public ICollection<DealReason>? DealReasons { get; set; }
    public ICollection<EmailMessage>? EmailMessages { get; set; }
    public ICollection<ReasonRemark>? ReasonRemarks { get; set; }
}
