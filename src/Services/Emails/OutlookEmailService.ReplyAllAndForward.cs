/*
 * Creates Outlook draft messages through Microsoft Graph for a stored email account: a reply-all
 * draft or a forward draft of an existing message. Both methods follow the same path.
 * CheckEmailAccount resolves the account and yields an access token, which is wrapped in a
 * SimpleTokenCredential and fed to a GraphServiceClient built from Settings. The Graph
 * createReplyAll or createForward action is then posted against the source message id, and the
 * returned draft is flattened into a ListMessageResponse. A failed account lookup passes its
 * status and message through, and any exception becomes a 500 carrying the exception text.
 */
using obnora.Utils.Config;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using Microsoft.Graph.Me.Messages.Item.CreateForward;
using Microsoft.Graph.Me.Messages.Item.CreateReplyAll;
using Microsoft.Graph.Me.Messages.Item.Move;
using Microsoft.Graph.Models;
using Azure.Identity;
using obnora.Utils.Extensions;
using obnora.Utils.ResponseTypes;
using obnora.DTO.Emails;
using obnora.Responses.emails;
using Microsoft.Graph.Me.MailFolders.Delta;
using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Models.ODataErrors;
using System;
using System.Threading.Tasks;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;


namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
        /// <summary>
        /// The request body is left empty, so Graph fills in its default reply-all recipients and
        /// quoted body; the result is only a draft in the mailbox and nothing is sent here.
        /// </summary>
        public async Task<ResponseType> CreateDraftReplyAllAsync(CreateDraftReplyAllDto createDraftReplyAllDto)
        {
            ResponseType response = new();
            try
            {
                // The lookup result is read dynamically; any status other than 200 ends the call
                // with that status and message, and Data is used as the access token only after
                // this check passes.
                dynamic account = await CheckEmailAccount(createDraftReplyAllDto.AccountId);
                if (account.StatusCode != 200)
                {
                    response.StatusCode = account.StatusCode;
                    response.Message = account.Message;
                    return response;
                };
                var accessToken = account.Data;
                // Write access is requested alongside read because the action creates a new
                // message in the mailbox.
                string[] scopes = new[] { "Mail.Read", "Mail.ReadWrite" };
                var simpleTokenCredential = new SimpleTokenCredential(accessToken);
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(simpleTokenCredential, scopes), Settings.GraphBaseUrl);

                var requestBody = new CreateReplyAllPostRequestBody();
                // The Id must name a message in the token owner's mailbox; an unknown or
                // inaccessible id makes the Graph call throw, which lands in the catch below as a
                // 500.
                var reuslt = await graphClient.Me.Messages[createDraftReplyAllDto.Id]
                    .CreateReplyAll.PostAsync(requestBody);
                // Importance is a nullable enum, so a missing value becomes an empty string; From
                // keeps only the EmailAddress part of the sender.
                var data = new ListMessageResponse()
                {
                    Id = reuslt.Id,
                    IsRead = reuslt.IsRead,
                    IsDraft = reuslt.IsDraft,
                    IsReadReceiptRequested = reuslt.IsReadReceiptRequested,
                    IsDeliveryReceiptRequested = reuslt.IsDeliveryReceiptRequested,
                    ReceivedDateTime = reuslt.ReceivedDateTime,
                    ConversationId = reuslt.ConversationId,
                    ConversationIndex = reuslt.ConversationIndex,
                    Importance = reuslt.Importance.ToString(),
                    BodyPreview = reuslt.BodyPreview,
                    CreatedDateTime = reuslt.CreatedDateTime,
                    From = reuslt?.From?.EmailAddress,
                    ToRecipients = reuslt?.ToRecipients,
                    Subject = reuslt?.Subject,
                    BodyContent = reuslt?.Body?.Content,

                };

                response.StatusCode = 200;
                response.Message = "A draft reply all has been created!";
                response.Data = data;
                return response;
            }
            catch (Exception ex)
            {
                // Network, authentication and Graph errors all end here, so the caller sees 500
                // and the raw message rather than Graph's own status code.
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Same flow as the reply-all method, but posts createForward; with an empty body the
        /// forward draft has no recipients, so they must be added before it can be sent.
        /// </summary>
        public async Task<ResponseType> CreateForwardAsync(CreateForwardMessageDto createForwardMessageDto)
        {
            ResponseType response = new();
            try
            {
                dynamic account = await CheckEmailAccount(createForwardMessageDto.AccountId);
                if (account.StatusCode != 200)
                {
                    response.StatusCode = account.StatusCode;
                    response.Message = account.Message;
                    return response;
                };
                var accessToken = account.Data;
                string[] scopes = new[] { "Mail.Read", "Mail.ReadWrite" };
                var simpleTokenCredential = new SimpleTokenCredential(accessToken);
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(simpleTokenCredential, scopes), Settings.GraphBaseUrl);

                var requestBody = new CreateForwardPostRequestBody();
                var result = await graphClient.Me.Messages[createForwardMessageDto.Id]
                    .CreateForward.PostAsync(requestBody);
                // Same flattening as the reply-all draft, so callers receive one shape for both
                // kinds of draft.
                var data = new ListMessageResponse()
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

                };

                // Data carries the new draft's Id, which any later edit or send of the draft has
                // to use.
                response.StatusCode = 200;
                response.Message = "A forward message has been created!";
                response.Data = data;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }
    }
}
