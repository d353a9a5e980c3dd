using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Authentication;
using obnora.DTO.Emails;
using obnora.Exceptions;
using obnora.Database;
using obnora.Responses.emails;
using obnora.Services.Resolver;
using obnora.Utils.Config;
using obnora.Utils.Constants;
using obnora.Utils.ResponseTypes;
using MailKit.Net.Smtp;
using MimeKit;
using System.Net.Mail;
using Azure.Core;
using obnora.Database.Models;
using obnora.Utils.Exceptions;
using obnora.Services.Emails;
using MailKit.Security;
using obnora.Utils.Security;
using obnora.Utils.Config.Helpers;
using AutoMapper;


namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
        //Get Folder Messages
        private async Task<MessageCollectionResponse?> GetFolderMessage(string accessToken, string folderId)
        {
            try
            {
                string[] scopes = { "Mail.Read" };
                var tokenCredential = new SimpleTokenCredential(accessToken);

                var graphClient = new GraphServiceClient(tokenCredential, scopes);
                var result = await graphClient.Me.MailFolders[folderId].Messages.GetAsync((requestConfiguration) =>
                {
                    requestConfiguration.QueryParameters.Select = new[] {"id", "isRead", "isDraft", "isRead", "isReadReceiptRequested", "isDeliveryReceiptRequested", "receivedDateTime", "conversationId", "conversationIndex", "importance", "bodyPreview", "createdDateTime", "from", "toRecipients", "subject", "hasAttachments"};
                    requestConfiguration.QueryParameters.Expand = new[] { "singleValueExtendedProperties($filter=id eq 'SystemTime 0x3FEF')" };
                });
                return result;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex);
                throw;
            }
        }
        /// <summary>
        /// List Messages Async Method
        /// </summary>
        /// <param name="messageDto">listMessageDto</param>
        /// <returns>messages list</returns>
        public async Task<ResponseType> ListMessagesAsync(ListMessageDto messageDto)
        {
            ResponseType response = new ResponseType();
            try
            {
                //Check if email account is present in db and connected
                var emailAccount = await CheckEmailAccount(messageDto.AccountId);
                if (emailAccount.StatusCode != 200)
                {
                    response.StatusCode = emailAccount.StatusCode;
                    response.Message = emailAccount.Message;
                    return response;
                }

                //Find folderId with the provided label id
                string? folderId = ((Folder)emailAccount.Data!).ServiceFolderId;
                if (string.IsNullOrEmpty(folderId))
                {
                    response.StatusCode = 404;
                    response.Message = "Please select an email account with your mail server is IMAP!";
                    return response;
                }
                //Decrypt the accesstoken, refreshtoken and client secret key
                var encAccessToken = ((Folder)emailAccount.Data!).Account!.EncryptedAccessToken;
                var accessToken = ((Folder)emailAccount.Data!).Account!.DecryptedAccessToken;
                var refreshToken = GenericHelpers.DecryptValue(((Folder)emailAccount.Data!).Account!.RefreshToken!);
                MicrosoftConfigModel msConfigModel = new MicrosoftConfigModel();
                msConfigModel!.RedirectUri = await _databaseContext.Settings.Where(s => s.Key == PribeRaConstants.MS_REDIRECT_URI).Select(s => s!.Value).FirstOrDefaultAsync();
                msConfigModel.ClientID = await _databaseContext.Settings.Where(s => s.Key == PribeRaConstants.MS_CLIENT_ID).Select(s => s!.Value).FirstOrDefaultAsync();
                msConfigModel.ClientSecret = GenericHelpers.DecryptValue(await _databaseContext.Settings.Where(s => s.Key == PribeRaConstants.MS_CLIENT_SECRET).Select(s => s!.Value).FirstOrDefaultAsync());
                if(encAccessToken is not null){ 
                    var decodedAccessToken = GenericHelpers.DecodeCustomBase64(accessToken);
                    if (JWTToken.CheckTokenExpiry(decodedAccessToken))
                    {
                        var newAccessToken = await GenericHelpers.RefeshAccessToken(refreshToken, msConfigModel);
                        ((Folder)emailAccount.Data!).Account!.EncryptedAccessToken = GenericHelpers.EncryptValue(newAccessToken);
                        accessToken = GenericHelpers.DecodeCustomBase64(newAccessToken);
                    }
                }else{
                    response.StatusCode = 401;
                    response.Message = "AccessToken Is Not Available. Please Re-Connect From Email Accounts Tab";
                    return response;
                }  

                //Fetch Mails From Server
                var messages = await GetFolderMessage(accessToken!, folderId!);

                //Format Response
                Pagination pagination = GenericHelpers.GetPagination(messageDto.CurrentPage, messageDto.PageSize, messageDto.TotalCount, messages!.OdataCount == null ? 0 : messages!.OdataCount!.Value);

                await _databaseContext.SaveChangesAsync();

                //Format Response
                response.Data = new
                {
                    Pagination = pagination,
                    Results = messages!.Value!.Select(message => new
                    {
                        Id = message!.Id,
                        IsRead = message!.IsRead,
                        IsDraft = message!.IsDraft,
                        IsReadReceiptRequested = message.IsReadReceiptRequested,
                        IsDeliveryReceiptRequested = message.IsDeliveryReceiptRequested,
                        ReceivedDateTime = message.ReceivedDateTime,
                        ConversationId = message.ConversationId,
                        ConversationIndex = message.ConversationIndex,
                        Importance = message.Importance.ToString(),
                        BodyPreview = message.BodyPreview,
                        CreatedDateTime = message.CreatedDateTime,
                        From = message?.From?.EmailAddress,
                        ToRecipients = message?.ToRecipients,
                        Subject = message?.Subject,
                        HasAttachments = message?.HasAttachments
                    }).ToList()
                };

                response.StatusCode = 200;
                response.Message = "Emails fetched successfully!";
                return response;
            }
            catch (System.Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }
        //Get Thread
        /// <summary>
        /// Get Message Threads Async Method
        /// </summary>
        /// <param name="getMessageDto">Get Message Thread Dto</param>
        /// <returns>message threads</returns>
        public async Task<ResponseType> GetMessageThreadsAsync(GetMessageThreadDto getMessageDto)
        {
            ResponseType response = new();
            try
            {
                await MsTokenFilter.TokenCheck(_httpContextAccessor, _databaseContext);
                var emailAccount = await CheckEmailAccount(getMessageDto.AccountId);
                if (emailAccount.StatusCode != 200)
                {
                    response.StatusCode = emailAccount.StatusCode;
                    response.Message = emailAccount.Message;
                    return response;
                }
                string? accessToken = ((Folder)emailAccount.Data!).Account!.DecryptedAccessToken;

                //Get Mails
                var messages = await GetFolderMessage(accessToken!, getMessageDto.Id!);

                return response;
            }
            catch (System.Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        //Get Message
        /// <summary>
        /// GetMessageAsync method
        /// </summary>
        /// <param name="getMessageDto">GetMessageDto</param>
        /// <returns>Message detail</returns>
        public async Task<ResponseType> GetMessageAsync(GetMessageDto getMessageDto)
        {
            ResponseType response = new();
            try
            {
                //Check account
                dynamic emailAccount = await CheckEmailAccount(getMessageDto.AccountId);
                if (emailAccount.StatusCode != 200)
                {
                    response.StatusCode = emailAccount.StatusCode;
                    response.Message = emailAccount.Message;
                    return response;
                }
                var accessToken = emailAccount.Data;

                //Get Mails
                string[] scopes = { "Mail.Read" , "Mail.ReadWrite"};
                var tokenCredential = new SimpleTokenCredential(accessToken);

                var graphClient = new GraphServiceClient(tokenCredential, scopes);
                var result = await graphClient.Me.Messages[getMessageDto.Id].GetAsync((requestConfiguration) =>
                {
                    requestConfiguration.QueryParameters.Select = new[] {"id", "isRead", "isDraft", "isReadReceiptRequested", "isDeliveryReceiptRequested", "receivedDateTime", "conversationId", "conversationIndex", "importance", "bodyPreview", "createdDateTime", "from", "toRecipients", "subject", "body", "hasAttachments", "attachments"};
                    requestConfiguration.QueryParameters.Expand = new[] { "attachments" };
                });

                // check message
                if (result == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Email not found with the provided id!";
                    return response;
                }

                //Mark message as read
                Message markMessage = new() { IsRead = true };
                graphClient.Me.Messages[result.Id].PatchAsync(markMessage);
                //Format Response
                var message = new ListMessageResponse()
                {
                    Id = result.Id,
                    IsRead = result.IsRead,
                    IsDraft = result.IsDraft,
                    IsReadReceiptRequested = result.IsReadReceiptRequested,
                    IsDeliveryReceiptRequested = result.IsDeliveryReceiptRequested,
                    ReceivedDateTime = result.ReceivedDateTime,
                    ConversationId = result.ConversationId,
                    ConversationIndex = result.ConversationIndex,
                    Importance = result.Importance.ToString(),
                    BodyPreview = result.BodyPreview,
                    CreatedDateTime = result.CreatedDateTime,
                    From = result?.From?.EmailAddress,
                    ToRecipients = result?.ToRecipients,
                    Subject = result?.Subject,
                    BodyContent = result?.Body?.Content,
                    HasAttachments = result?.HasAttachments,
                    Attachments = result?.Attachments
                };

                response.StatusCode = 200;
                response.Message = "Email details fetched successfully!";
                response.Data = message;
                return response;
            }
            catch (System.Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        //Mark message as read/unread async method
        /// <summary>
        /// MarkMessageReadUnreadAsync method
        /// </summary>
        /// <param name="markMessageReadUnreadDto">MarkMessageReadUnreadDto</param>
        /// <returns>message mark response</returns>
        public async Task<ResponseType> MarkMessageReadUnreadAsync(MarkMessageReadUnreadDto markMessageReadUnreadDto)
        {
            ResponseType response = new();
            try
            {
                //Check account
                dynamic emailAccount = await CheckEmailAccount(markMessageReadUnreadDto.AccountId);
                if (emailAccount.StatusCode != 200)
                {
                    response.StatusCode = emailAccount.StatusCode;
                    response.Message = emailAccount.Message;
                    return response;
                }
                var accessToken = emailAccount.Data;
                
                //Fetch from Graph API
                string[] scopes = { "Mail.Read"};
                var tokenCredential = new SimpleTokenCredential(accessToken);

                var graphClient = new GraphServiceClient(tokenCredential, scopes);

                //Mark read/unread status
                foreach (var id in markMessageReadUnreadDto.Ids)
                {
                    var gMessage = await graphClient.Me.Messages[id].GetAsync();
                    var message = new Message{ IsRead = !gMessage.IsRead};
                    await graphClient.Me.Messages[id].PatchAsync(message);
                }

                //Format response
                response.StatusCode = 200;
                response.Message = "Email read/unread status changed successfully!";
                response.Data = null;
                return response;
            }
            catch (System.Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }
    }
}
