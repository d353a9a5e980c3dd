/*
 * Reads Outlook mail through Microsoft Graph for a stored email account. Each method builds a
 * Graph client from an access token. The public methods first get that token from
 * CheckEmailAccount, and pass back its status and message unchanged when that status is not 200.
 * GetFolderMessage lists one folder's messages with a fixed set of fields, GetMessageAsync fetches
 * one message with its attachments and flags it read, and MarkMessageReadUnreadAsync flips the
 * read flag of each given id. The public methods report results and failures as a ResponseType
 * with an HTTP-style status code instead of throwing.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Authentication;
using obnora.DTO.Emails;
using obnora.Responses.emails;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using MailKit.Net.Smtp;
using MimeKit;
using System.Net.Mail;
using Azure.Core;
using obnora.Services.Emails;
using MailKit.Security;
using AutoMapper;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;


namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
        //Get Folder Messages
        private async Task<MessageCollectionResponse?> GetFolderMessage(string accessToken, string folderId)
        {
            try
            {
                // Only read access is requested, because listing a folder changes nothing on the
                // server.
                string[] scopes = { "Mail.Read" };
                var tokenCredential = new SimpleTokenCredential(accessToken);

                // A new client is built for every call, so no Graph state is shared between
                // methods or requests.
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential, scopes), Settings.GraphBaseUrl);
                var result = await graphClient.Me.MailFolders[folderId].Messages.GetAsync((requestConfiguration) =>
                {
                    // The body is not selected, so listed messages carry only bodyPreview, and the
                    // full content needs GetMessageAsync.
                    requestConfiguration.QueryParameters.Select = new[] {"id", "isRead", "isDraft", "isRead", "isReadReceiptRequested", "isDeliveryReceiptRequested", "receivedDateTime", "conversationId", "conversationIndex", "importance", "bodyPreview", "createdDateTime", "from", "toRecipients", "subject", "hasAttachments"};
                    // Adds the single extended property matched by this filter to each returned
                    // message.
                    requestConfiguration.QueryParameters.Expand = new[] { "singleValueExtendedProperties($filter=id eq 'SystemTime 0x3FEF')" };
                });
                return result;
            }
            catch (System.Exception ex)
            {
                // Unlike the public methods, this one writes the error to the console and then
                // rethrows it with its stack trace, so the caller decides how to report it.
                System.Console.WriteLine(ex);
                throw;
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
                // emailAccount is dynamic, so StatusCode is resolved at runtime, and any value
                // other than 200 ends the call with that account status.
                if (emailAccount.StatusCode != 200)
                {
                    response.StatusCode = emailAccount.StatusCode;
                    response.Message = emailAccount.Message;
                    return response;
                }
                // On a 200 status, Data holds the access token used for every Graph request below.
                var accessToken = emailAccount.Data;

                //Get Mails
                string[] scopes = { "Mail.Read" , "Mail.ReadWrite"};
                var tokenCredential = new SimpleTokenCredential(accessToken);

                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential, scopes), Settings.GraphBaseUrl);
                // The message is fetched by id with its body and with attachments expanded inline,
                // so one request gives everything the response needs.
                var result = await graphClient.Me.Messages[getMessageDto.Id].GetAsync((requestConfiguration) =>
                {
                    requestConfiguration.QueryParameters.Select = new[] {"id", "isRead", "isDraft", "isReadReceiptRequested", "isDeliveryReceiptRequested", "receivedDateTime", "conversationId", "conversationIndex", "importance", "bodyPreview", "createdDateTime", "from", "toRecipients", "subject", "body", "hasAttachments", "attachments"};
                    requestConfiguration.QueryParameters.Expand = new[] { "attachments" };
                });

                // check message
                if (result == null)
                {
                    // A null result becomes a 404 rather than an exception.
                    response.StatusCode = 404;
                    response.Message = "Email not found with the provided id!";
                    return response;
                }

                //Mark message as read
                Message markMessage = new() { IsRead = true };
                // Sends a partial Message with only IsRead set, so no other field changes. The
                // response below is built from the copy fetched earlier, so its IsRead shows the
                // state before this update.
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
                // Any exception from the account check, Graph, or the mapping becomes a 500 that
                // carries the exception text.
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

                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential, scopes), Settings.GraphBaseUrl);

                //Mark read/unread status
                foreach (var id in markMessageReadUnreadDto.Ids)
                {
                    // Each message is read first because the new value is the opposite of its
                    // current flag. The ids are handled one after another, and if one fails the
                    // earlier toggles stay in place while the call returns 500.
                    var gMessage = await graphClient.Me.Messages[id].GetAsync();
                    // Toggles rather than sets: a message with IsRead true is patched to false,
                    // and one with false is patched to true.
                    var message = new Message{ IsRead = !gMessage.IsRead};
                    await graphClient.Me.Messages[id].PatchAsync(message);
                }

                //Format response
                response.StatusCode = 200;
                // An empty Ids list skips the loop and still reaches this 200 success.
                response.Message = "Email read/unread status changed successfully!";
                response.Data = null;
                return response;
            }
            catch (System.Exception ex)
            {
                // Failures part-way through the loop land here as well, so a 500 does not mean
                // that no message was changed.
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }
    }
}
