/*
 * Implements IEmailService with fixed replies: no DTO argument is read and no outside call is
 * made. Each method builds a fresh ResponseType and sets only StatusCode and Message.
 * GenerateAccessTokenAsync is the one member that answers 200. Every other member answers 500 with
 * the same text, so a caller checking StatusCode sees each mailbox operation as failed. The class
 * holds no state, so its methods can be called in any order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using obnora.DTO.Emails;
using obnora.DTO.Emails.Custom;
using obnora.Utils;
using obnora.Utils.ResponseTypes;

namespace obnora.Services.Emails;

/// <summary>
/// With no fields, a call's result depends only on which method is called, not on earlier calls or
/// the instance used.
/// </summary>
public class GmailEmailService : IEmailService
{
    /// <summary>
    /// Returns StatusCode 200 and a fixed message without reading generateAccessTokenDto. No field
    /// besides StatusCode and Message is set, so the response carries no token value.
    /// </summary>
    public async Task<ResponseType> GenerateAccessTokenAsync(GenerateAccessTokenDto generateAccessTokenDto)
    {
        ResponseType responseType = new ResponseType();
        // Any exception thrown in this block becomes a 500 response carrying the exception's
        // message instead of a faulted task.
        try
        {
            responseType.StatusCode = 200;
            responseType.Message = "Access token generate from GMAIL....";
            return responseType;
        }
        catch (Exception ex)
        {
            responseType.StatusCode = 500;
            responseType.Message = ex.Message;
            return responseType;
        }
    }

    /// <summary>
    /// Returns 500 whatever configureEmailDto holds, so a caller that treats any non-200 code as
    /// failure sees configuration fail every time.
    /// </summary>
    public async Task<ResponseType> ConfigureEmailAsync(ConfigureEmailDto configureEmailDto)
    {
        ResponseType responseType = new ResponseType();
        try
        {
            // The try block sets 500 itself, so the caught-exception path gives the same code, and
            // only Message tells the two apart.
            responseType.StatusCode = 500;
            responseType.Message = "Gmail not implemented yet!";
            return responseType;
        }
        catch (Exception ex)
        {
            responseType.StatusCode = 500;
            responseType.Message = ex.Message;
            return responseType;
        }
    }

    /// <summary>
    /// Gives the same reply as ConfigureEmailAsync, with updateEmailConfiguration ignored.
    /// </summary>
    public async Task<ResponseType> UpdateEmailConfigurationAsync(UpdateEmailConfigurationDto updateEmailConfiguration)
    {
        ResponseType responseType = new ResponseType();
        try
        {
            responseType.StatusCode = 500;
            responseType.Message = "Gmail not implemented yet!";
            return responseType;
        }
        catch (Exception ex)
        {
            responseType.StatusCode = 500;
            responseType.Message = ex.Message;
            return responseType;
        }
    }

    // The rest of IEmailService answers as ConfigureEmailAsync does: Gmail is not implemented yet.
    private static Task<ResponseType> NotImplementedYet() => Task.FromResult(new ResponseType { StatusCode = 500, Message = "Gmail not implemented yet!" });
    /// <summary>
    /// These members return the completed task from NotImplementedYet rather than being async. Each
    /// call gets its own new ResponseType, so a caller changing one response does not affect later
    /// ones.
    /// </summary>
    public Task<ResponseType> DisconnectEmailAsync(DisconnectEmailDto dto) => NotImplementedYet();
    public Task<ResponseType> ReconnectEmailAsync(ReconnectEmailDto dto) => NotImplementedYet();
    public Task<ResponseType> ListFoldersAsync(ListFolderDto dto) => NotImplementedYet();
    public Task<ResponseType> GetFolderAsync(GetFolderDto dto) => NotImplementedYet();
    public Task<ResponseType> ListMessagesAsync(ListMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> GetMessageThreadsAsync(GetMessageThreadDto dto) => NotImplementedYet();
    public Task<ResponseType> GetMessageAsync(GetMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> MarkMessageReadUnreadAsync(MarkMessageReadUnreadDto dto) => NotImplementedYet();
    public Task<ResponseType> CreateDraftMessageAsync(CreateDraftMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> UpdateMessageAsync(UpdateMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> DeleteMessagesAsync(DeleteMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> SendDraftMessageAsync(SendDraftMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> ScheduleSendMessageAsync(ScheduleSendMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> UpdateEmailImportanceAsync(MarkAsImportantDto dto) => NotImplementedYet();
    public Task<ResponseType> CreateDraftReplyAsync(CreateDraftReplyDto dto) => NotImplementedYet();
    public Task<ResponseType> CreateDraftReplyAllAsync(CreateDraftReplyAllDto dto) => NotImplementedYet();
    public Task<ResponseType> CreateForwardAsync(CreateForwardMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> MoveMessageAsync(MoveMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> RecoverMessagesAsync(RecoverMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> SearchMessageAsync(SearchMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> CreateMailFolderAsync(CreateMailFolderDto dto) => NotImplementedYet();
    public Task<ResponseType> UpdateMailFolderAsync(UpdateMailFolderDto dto) => NotImplementedYet();
    public Task<ResponseType> DeleteMailFolderAsync(DeleteMailFolderDto dto) => NotImplementedYet();
    public Task<ResponseType> AddAttachmentAsync(AddAttachmentDto dto) => NotImplementedYet();
    public Task<ResponseType> ListAttachmentsAsync(ListAttachmentDto dto) => NotImplementedYet();
    public Task<ResponseType> BlockMessageAsync(BlockMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> PinMessagesAsync(PinMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> FlagMessagesAsync(FlagMessageDto dto) => NotImplementedYet();
    public Task<ResponseType> ReportMessagesAsync(ReportMessageDto dto) => NotImplementedYet();
    /// <summary>
    /// Like every member since DisconnectEmailAsync, this ignores its DTO and returns StatusCode
    /// 500 with the shared message.
    /// </summary>
    public Task<ResponseType> OpenCloseMessagesAsync(OpenCloseMessageDto dto) => NotImplementedYet();
}
