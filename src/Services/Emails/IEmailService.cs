/*
 * Declares mailbox operations that each take one dedicated DTO: generating an access token;
 * configuring, updating, disconnecting and reconnecting an email account; and working with
 * folders, messages, drafts, replies, forwards, attachments and message states. Every method
 * returns a ResponseType asynchronously, so per-call options live in the DTO types, not in the
 * signatures.
 */
using obnora.DTO.Emails;
using obnora.DTO.Emails.Custom;
using obnora.Utils.ResponseTypes;

namespace obnora.Services.Emails
{
    public interface IEmailService
    {
        Task<ResponseType> GenerateAccessTokenAsync(GenerateAccessTokenDto generateAccessTokenDto);
        Task<ResponseType> ConfigureEmailAsync(ConfigureEmailDto configureEmailDto);
        Task<ResponseType> UpdateEmailConfigurationAsync(UpdateEmailConfigurationDto updateEmailConfiguration);
        Task<ResponseType> DisconnectEmailAsync(DisconnectEmailDto disconnectEmailDto);
        Task<ResponseType> ReconnectEmailAsync(ReconnectEmailDto reconnectEmailDto);
        Task<ResponseType> ListFoldersAsync(ListFolderDto listFolderDto);
        Task<ResponseType> GetFolderAsync(GetFolderDto getFolderDto);
        /// <summary>
        /// Listing messages, reading threads, reading one message and searching each use a separate
        /// DTO.
        /// </summary>
        Task<ResponseType> ListMessagesAsync(ListMessageDto listMessageDto);
        Task<ResponseType> GetMessageThreadsAsync(GetMessageThreadDto getMessageDto);
        Task<ResponseType> GetMessageAsync(GetMessageDto getMessageDto);
        Task<ResponseType> MarkMessageReadUnreadAsync(MarkMessageReadUnreadDto markMessageReadUnreadDto);
        /// <summary>
        /// Drafts are created, updated, sent and scheduled through separate methods, each with its
        /// own request type.
        /// </summary>
        Task<ResponseType> CreateDraftMessageAsync(CreateDraftMessageDto createDraftMessageDto);
        Task<ResponseType> UpdateMessageAsync(UpdateMessageDto updateMessageDto);
        Task<ResponseType> DeleteMessagesAsync(DeleteMessageDto deleteMessageDto);
        Task<ResponseType> SendDraftMessageAsync(SendDraftMessageDto sendDraftMessageDto);
        Task<ResponseType> ScheduleSendMessageAsync(ScheduleSendMessageDto scheduleSendMessageDto);
        Task<ResponseType> UpdateEmailImportanceAsync(MarkAsImportantDto markAsImportantDto);
        /// <summary>
        /// Reply, reply-all and forward each take their own DTO type rather than one shared
        /// request.
        /// </summary>
        Task<ResponseType> CreateDraftReplyAsync(CreateDraftReplyDto createDraftReplyDto);
        Task<ResponseType> CreateDraftReplyAllAsync(CreateDraftReplyAllDto createDraftReplyAllDto);
        Task<ResponseType> CreateForwardAsync(CreateForwardMessageDto createForwardMessageDto);
        Task<ResponseType> MoveMessageAsync(MoveMessageDto moveMessageDto);
        Task<ResponseType> RecoverMessagesAsync(RecoverMessageDto recoverMessageDto);
        Task<ResponseType> SearchMessageAsync(SearchMessageDto searchMessageDto);
        /// <summary>
        /// Folder create, update and delete complement the ListFoldersAsync and GetFolderAsync
        /// reads above.
        /// </summary>
        Task<ResponseType> CreateMailFolderAsync(CreateMailFolderDto createMailFolderDto);
        Task<ResponseType> UpdateMailFolderAsync(UpdateMailFolderDto updateMailFolderDto);
        Task<ResponseType> DeleteMailFolderAsync(DeleteMailFolderDto dto);
        Task<ResponseType> AddAttachmentAsync(AddAttachmentDto addAttachmentDto);
        Task<ResponseType> ListAttachmentsAsync(ListAttachmentDto listAttachmentDto);
        /// <summary>
        /// Blocking, pinning, flagging, reporting and open/close changes each take a dedicated DTO.
        /// </summary>
        Task<ResponseType> BlockMessageAsync(BlockMessageDto blockMessageDto);
        Task<ResponseType> PinMessagesAsync(PinMessageDto pinMessageDto);
        Task<ResponseType> FlagMessagesAsync(FlagMessageDto flagMessageDto);
        Task<ResponseType> ReportMessagesAsync(ReportMessageDto reportMessageDto);
        Task<ResponseType> OpenCloseMessagesAsync(OpenCloseMessageDto openCloseMessageDto);
    }
}
