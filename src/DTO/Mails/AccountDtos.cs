/*
 * Shapes of IMAP/SMTP mail accounts: add and update requests, the existence-check answer, dropdown
 * and list rows, and a detail answer built on ResponseType. Adding takes the e-mail and password
 * with both hosts and ports. Updating makes the hosts, ports, password and pipeline nullable.
 */
using obnora.Utils.ResponseTypes;
using obnora.Utils.Enums;

namespace obnora.DTO.Mails;

// An IMAP/SMTP mail account as MailController adds, updates and lists it.
public class AddEmailDto
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? IMAPServer { get; set; }
    /// <summary>
    /// The ports are plain ints, so an omitted port binds as 0.
    /// </summary>
    public int IMAPPort { get; set; }
    public string? SMTPServer { get; set; }
    public int SMTPPort { get; set; }
    public EmailAccessType AccessType { get; set; }
    public List<Guid>? TeamIds { get; set; }
}

public class UpdateEmailDto
{
    public EmailAccessType AccessType { get; set; }
    public bool IsDeliveryReceipt { get; set; }
    public bool IsReadReceipt { get; set; }
    public string? IMAPServer { get; set; }
    public int? IMAPPort { get; set; }
    public string? SMTPServer { get; set; }
    public int? SMTPPort { get; set; }
    /// <summary>
    /// PipelineId is a string here, unlike the nullable Guid PipelineId of the list row.
    /// </summary>
    public string? PipelineId { get; set; }
    public string? Password { get; set; }
    public List<Guid>? TeamIds { get; set; }
}

public class CheckEmailResponse
{
    public int StatusCode { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Data may be null, and EmailExists sits inside it rather than on the answer itself.
    /// </summary>
    public CheckEmailData? Data { get; set; }
}

public class CheckEmailData
{
    public bool EmailExists { get; set; }
}

public class GetEmailsDDL
{
    public string Email { get; set; } = string.Empty;
    public Guid EmailId { get; set; }
}

public class TeamInfo
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}

public class GetAllEmailsList
{
    public Guid UserId { get; set; }
    public string? Email { get; set; }
    public Guid EmailId { get; set; }
    public EmailAccessType AccessType { get; set; }
    public bool IsDeliveryReceipt { get; set; }
    public bool IsReadReceipt { get; set; }
    public string? EmailProvider { get; set; }
    public DateTime CreatedDate { get; set; }
    public bool IsConnected { get; set; }
    public Guid? PipelineId { get; set; }
    public string? PipelineName { get; set; }
    public List<TeamInfo>? Teams { get; set; }
}

/// <summary>
/// Adds EmailExists to the fields inherited from ResponseType.
/// </summary>
public class GetEmailDetail : ResponseType
{
    public bool EmailExists { get; set; }
}
