/*
 * Plain data classes with no behavior, whose nested parts reuse Microsoft Graph model types such
 * as Attachment, EmailAddress, Recipient, ItemBody and SingleValueLegacyExtendedProperty.
 * ListMessageResponse and MessageThreadViewResponse extend MessageResponse. ListFolderResponse,
 * ListMessageResponse and CrmMessageListResponse each hold lists of their own type, so they form
 * trees.
 */
using Microsoft.Graph.Models;

namespace obnora.Responses.emails
{
    // Shapes that the Outlook service and the e-mail configuration service answer with; the members are the ones they set.
    public class ListFolderResponse
    {
        public string? Id { get; set; }
        public string? DisplayName { get; set; }
        public bool? IsHidden { get; set; }
        public string? ParentFolderId { get; set; }
        /// <summary>
        /// Held as a dictionary of objects, not as a number.
        /// </summary>
        public IDictionary<string, object>? SizeInBytes { get; set; }
        public int? TotalItemCount { get; set; }
        public int? UnreadItemCount { get; set; }
        public int? ChildFolderCount { get; set; }
        /// <summary>
        /// Subfolders use the same type, so a folder hierarchy is a tree of any depth, and the list
        /// is null when not filled.
        /// </summary>
        public List<ListFolderResponse>? ChildFolders { get; set; }
    }

    /// <summary>
    /// A plain string Id and Value pair, used by ListMessageResponse instead of the Graph extended
    /// property type.
    /// </summary>
    public class ExtendedProperties
    {
        public string? Id { get; set; }
        public string? Value { get; set; }
    }

    // What a message answers in lists and threads.
    public class MessageResponse
    {
        public string? Id { get; set; }
        public bool? IsRead { get; set; }
        public bool? IsDraft { get; set; }
        public bool? IsReadReceiptRequested { get; set; }
        public bool? IsDeliveryReceiptRequested { get; set; }
        public DateTimeOffset? ReceivedDateTime { get; set; }
        public DateTimeOffset? CreatedDateTime { get; set; }
        public string? ConversationId { get; set; }
        public byte[]? ConversationIndex { get; set; }
        public string? Importance { get; set; }
        public string? BodyPreview { get; set; }
        public string? BodyContent { get; set; }
        public string? Subject { get; set; }
        public bool? HasAttachments { get; set; }
        public List<Attachment>? Attachments { get; set; }
        public EmailAddress? From { get; set; }
        public List<Recipient>? ToRecipients { get; set; }
        public List<Recipient>? CcRecipients { get; set; }
        public List<Recipient>? BccRecipients { get; set; }
    }

    public class ListMessageResponse : MessageResponse
    {
        public ItemBody? Body { get; set; }
        public List<ExtendedProperties>? SingleValueExtendedProperties { get; set; }
        /// <summary>
        /// These are non-nullable, so they read false unless set.
        /// </summary>
        public bool IsClosed { get; set; }
        public bool IsFlag { get; set; }
        /// <summary>
        /// Messages of the same conversation, nested as the same type.
        /// </summary>
        public List<ListMessageResponse>? Threads { get; set; }
    }

    public class MessageThreadViewResponse : MessageResponse
    {
        /// <summary>
        /// Uses the Graph type directly, whereas ListMessageResponse uses its own
        /// ExtendedProperties.
        /// </summary>
        public List<SingleValueLegacyExtendedProperty>? SingleValueExtendedProperties { get; set; }
    }

    public class CrmMessageListResponse
    {
        public string? Id { get; set; }
        public IEnumerable<string?>? To { get; set; }
        public string? From { get; set; }
        public string? FromEmailAddress { get; set; }
        public string? Subject { get; set; }
        public DateTimeOffset? ReceivedDate { get; set; }
        public string? BodyPreview { get; set; }
        public string? BodyContent { get; set; }
        public string? ConversationId { get; set; }
        public bool? IsDraft { get; set; }
        /// <summary>
        /// EmailAccountId and EmailProvider tell which connected mailbox the entry came from.
        /// </summary>
        public Guid EmailAccountId { get; set; }
        public string? EmailProvider { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is never null on a new instance.
        /// </summary>
        public List<CrmMessageListResponse> Threads { get; set; } = [];
    }

    public class ContactSuggestionResponse
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Email { get; set; }
    }
}
