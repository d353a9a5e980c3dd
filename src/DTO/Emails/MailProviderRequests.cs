/*
 * Requests for the mail-provider routes. Every class except ResolveEmailDto extends
 * EmailAccessTokenDto, so each also carries its fields. The message actions share the Ids list of
 * MessageIdsDto, which defaults to empty. The five marker subclasses add nothing and differ only
 * in type, while RecoverMessageDto adds a target folder.
 */
using obnora.Utils.Enums;

namespace obnora.DTO.Emails
{
    // Requests of the api/emails routes that stand in no other file; the fields are the ones their callers read.
    public class UpdateEmailConfigurationDto : EmailAccessTokenDto
    {
        /// <summary>
        /// All four settings are nullable, so a request can leave any of them unset.
        /// </summary>
        public EmailAccessType? AccessType { get; set; }
        public bool? IsReadReceipt { get; set; }
        public bool? IsDeliveryReceipt { get; set; }
        public Guid? PipelineId { get; set; }
    }

    public class MessageIdsDto : EmailAccessTokenDto
    {
        public List<string> Ids { get; set; } = [];
    }

    public class MarkMessageReadUnreadDto : MessageIdsDto { }
    public class DeleteMessageDto : MessageIdsDto { }
    public class PinMessageDto : MessageIdsDto { }
    public class FlagMessageDto : MessageIdsDto { }
    public class ReportMessageDto : MessageIdsDto { }

    public class RecoverMessageDto : MessageIdsDto
    {
        /// <summary>
        /// DestinationFolderId binds as "inbox" when the body omits it.
        /// </summary>
        public string DestinationFolderId { get; set; } = "inbox";
    }

    public class UpdateMessageDto : EmailAccessTokenDto
    {
        public string Id { get; set; } = string.Empty;
        public string? Subject { get; set; }
        public string? BodyContent { get; set; }
        public string? ToRecipientAddress { get; set; }
        /// <summary>
        /// Importance uses the Microsoft Graph enum type and is null when it is omitted.
        /// </summary>
        public Microsoft.Graph.Models.Importance? Importance { get; set; }
    }

    public class SendDraftMessageDto : EmailAccessTokenDto
    {
        public string Id { get; set; } = string.Empty;
        public string? ConversationId { get; set; }
        public Guid CurrentTicketId { get; set; }
        public bool TakeOwnership { get; set; }
        public string? AttachmentType { get; set; }
        public Guid? AttachmentId { get; set; }
        public string? IdentifierKey { get; set; }
        public string? IdentifierValue { get; set; }
    }

    public class ScheduleSendMessageDto : EmailAccessTokenDto
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// ScheduleTime is a plain string; nothing on this type parses or checks its format.
        /// </summary>
        public string ScheduleTime { get; set; } = string.Empty;
        public Guid CurrentTicketId { get; set; }
        public bool TakeOwnership { get; set; }
    }

    public class SearchMessageDto : EmailAccessTokenDto
    {
        /// <summary>
        /// As with recovery, FolderId binds as "inbox" when the body omits it.
        /// </summary>
        public string FolderId { get; set; } = "inbox";
        public string? Query { get; set; }
    }

    public class UpdateMailFolderDto : EmailAccessTokenDto
    {
        public string FolderId { get; set; } = string.Empty;
        public string? FolderName { get; set; }
        public bool? IsHidden { get; set; }
    }

    public class ResolveEmailDto
    {
        public string Email { get; set; } = string.Empty;
    }
}
