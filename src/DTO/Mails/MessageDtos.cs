/*
 * Plain data shapes for mail with no logic of their own. They cover messages to send now or later,
 * replies and forwards, listing and filter results, a date range, and attachment details. MailKit
 * and MimeKit supply MessagePriority and UniqueId. Microsoft.AspNetCore.Http supplies IFormFile
 * for uploaded files.
 */
using MailKit;
using Microsoft.AspNetCore.Http;
using MimeKit;

namespace obnora.DTO.Mails;

// Messages as MailController sends, lists, filters and reads them.
public class SendEmails
{
    public Guid EmailId { get; set; }
    public string from { get; set; } = string.Empty;
    public string sendTo { get; set; } = string.Empty;
    public string? subject { get; set; }
    public string? body { get; set; }
    /// <summary>
    /// Defaults to Normal, so a request that leaves out the priority still carries a valid MimeKit
    /// value.
    /// </summary>
    public MessagePriority priority { get; set; } = MessagePriority.Normal;
    /// <summary>
    /// Cc and Bcc are single strings, not lists, so any splitting into several addresses is done by
    /// whoever reads them.
    /// </summary>
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    /// <summary>
    /// Nullable, so a message without files may leave it null rather than send an empty list.
    /// </summary>
    public List<IFormFile>? Attachments { get; set; }
}

public class SendEmailsLater
{
    public Guid EmailId { get; set; }
    public string Sender { get; set; } = string.Empty;
    public string Recipient { get; set; } = string.Empty;
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public MessagePriority Priority { get; set; } = MessagePriority.Normal;
    /// <summary>
    /// Date and Time are two separate DateTime members, each holding a full date and time of day;
    /// which part of each one counts is left to the reader.
    /// </summary>
    public DateTime Date { get; set; }
    public DateTime Time { get; set; }
}

public class ReplyDto
{
    public Guid EmailId { get; set; }
    /// <summary>
    /// A string here, while FetchEmailsDto carries MailKit's UniqueId struct, so moving between the
    /// two needs an explicit conversion.
    /// </summary>
    public string UniqueId { get; set; } = string.Empty;
    public string? To { get; set; }
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string? Body { get; set; }
    public MessagePriority priority { get; set; } = MessagePriority.Normal;
    public List<IFormFile>? Attachments { get; set; }
}

/// <summary>
/// Adds nothing to ReplyDto, so a forward carries exactly the fields of a reply and differs only by
/// type name.
/// </summary>
public class ForwardDto : ReplyDto
{
}

public class SendEmailsDto
{
    public string? Sender { get; set; }
    public string? Recipient { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public MessagePriority Priority { get; set; }
    public string? SMTPServer { get; set; }
    /// <summary>
    /// A plain int, so an omitted port arrives as 0.
    /// </summary>
    public int SMTPPort { get; set; }
}

public class SendEmailsLaterDto : SendEmailsDto
{
}

public class FetchEmailsDto
{
    public UniqueId UniqueId { get; set; }
    public string? Sender { get; set; }
    public string? To { get; set; }
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public DateTime DateTime { get; set; }
    public MessagePriority Priority { get; set; }
    public bool Status { get; set; }
}

public class FilterEmailsDto
{
    public string? SenderName { get; set; }
    public string? RecipientName { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    /// <summary>
    /// Not nullable, so an unset date reads as DateTime.MinValue.
    /// </summary>
    public DateTime DateReceived { get; set; }
    public MessagePriority Priority { get; set; }
}

public class FilterBy
{
    /// <summary>
    /// Both bounds are nullable, so a range may be open on either end.
    /// </summary>
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
}

public class GetEmailDetailsDto
{
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public string? FileType { get; set; }
    public double FileSize { get; set; }
    public string? AttachmentId { get; set; }
}

public class GetEmailAttachmentDto
{
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public string? Url { get; set; }
}
