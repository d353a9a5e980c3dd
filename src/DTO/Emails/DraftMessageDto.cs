/*
 * Request shapes for drafts. The forward, reply and reply-all drafts each name a source message by
 * Id, while CreateDraftMessageDto carries a whole new message. All of them inherit the account and
 * provider from EmailAccessTokenDto.
 */
using MailKit;
using Microsoft.Build.Framework;
using Microsoft.Graph.Models;

namespace obnora.DTO.Emails
{
    public class CreateDraftForwardDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }

    public class CreateDraftMessageDto : EmailAccessTokenDto
    {
        /// <summary>
        /// AttachmentId and AttachmentType are both optional, and nothing here requires them to be
        /// set together.
        /// </summary>
        public Guid? AttachmentId { get; set; }
        
        public string? AttachmentType { get; set; }

        public string Subject { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to Graph's Normal importance when the caller leaves it out.
        /// </summary>
        public Importance? Importance { get; set; } = Microsoft.Graph.Models.Importance.Normal;

        public string BodyContent { get; set; } = string.Empty;

        public string ToRecipientAddress { get; set; } = string.Empty;

        /// <summary>
        /// A non-nullable Guid, so a missing ticket arrives as Guid.Empty rather than null.
        /// </summary>
        public Guid CurrentTicketId { get; set; }

        /// <summary>
        /// ActionType and CurrentPipelineId have no initializer, so they stay null when not
        /// supplied.
        /// </summary>
        public string ActionType { get; set; }

        public string CurrentPipelineId { get; set; }
    }

    public class CreateDraftReplyAllDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }

    public class CreateDraftReplyDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }
}
