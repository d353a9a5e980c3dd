/*
 * Fetches every message in one Outlook conversation through Microsoft Graph, marks each as read,
 * and returns the thread with its subject. The account is first validated via CheckEmailAccount,
 * whose Data becomes the token credential for a per-call GraphServiceClient. Messages are filtered
 * by conversation id, with attachments expanded and a fixed field list selected, then each one is
 * patched and mapped into a MessageThreadViewResponse. Non-200 validation results pass through
 * unchanged, an empty result gives 404, and any exception gives 500.
 */
using obnora.DTO.Emails;
using obnora.Responses.emails;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
        public async Task<ResponseType> GetMessageThreadsAsync(GetMessageThreadDto getMessageDto)
        {
            ResponseType res = new ResponseType();

            try
            {
                // The result is dynamic, so StatusCode, Message and Data are bound at runtime;
                // Data is what the token credential below is built from.
                dynamic emailCheckValidity = await CheckEmailAccount(getMessageDto.AccountId);

                if (emailCheckValidity.StatusCode != 200)
                {
                    res.StatusCode = emailCheckValidity.StatusCode;
                    res.Message = emailCheckValidity.Message;
                    return res;
                }

                var scopes = new[] { "Mail.Read", "Mail.ReadWrite" };

                var simpleCredential = new SimpleTokenCredential(emailCheckValidity.Data);

                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(simpleCredential, scopes), Settings.GraphBaseUrl);

                var messages = await graphClient.Me.Messages.GetAsync(requestConfig =>
                {
                    // Single quotes are doubled for the OData string literal, so O'Brien becomes
                    // 'O''Brien'; a null ConversationId yields the empty literal ''.
                    requestConfig.QueryParameters.Filter = $"conversationId eq '{getMessageDto.ConversationId?.Replace("'", "''")}'";
                    requestConfig.QueryParameters.Expand = ["attachments"];
                    requestConfig.QueryParameters.Select = ["id", "conversationId", "conversationIndex", "isDraft", "isRead", "subject", "bodyPreview", "body", "hasAttachments", "importance", "attachments", "sentDateTime", "receivedDateTime", "CreatedDateTime", "ccRecipients", "bccRecipients", "toRecipients", "from", "singleValueExtendedProperties"];

                });

                // Both a null response and an empty Value list are reported as 404 rather than as
                // an empty thread.
                if (messages == null || messages?.Value?.Count == 0)
                {
                    res.StatusCode = (int)HttpStatusCode.NotFound;
                    res.Message = $"Email not found with the provided id!";
                    return res;
                }

                var mailResponse = new List<MessageThreadViewResponse>();
                foreach (var message in messages.Value)
                {
                    // Each message costs one extra PATCH request, and a failure here aborts the
                    // whole call into the 500 branch below.
                    var updatedMessage = new Message { IsRead = true };
                    await graphClient.Me.Messages[message.Id].PatchAsync(updatedMessage);

                    // IsRead is copied from the message as fetched, so it reflects the state
                    // before the PATCH above.
                    var mailResponseData = new MessageThreadViewResponse
                    {
                        Id = message?.Id,
                        IsRead = message?.IsRead,
                        IsDraft = message?.IsDraft,
                        IsReadReceiptRequested = message?.IsReadReceiptRequested,
                        IsDeliveryReceiptRequested = message?.IsDeliveryReceiptRequested,
                        ReceivedDateTime = message?.ReceivedDateTime,
                        ConversationId = message?.ConversationId,
                        ConversationIndex = message?.ConversationIndex,
                        Importance = message?.Importance.ToString(),
                        BodyPreview = message?.BodyPreview,
                        CreatedDateTime = message?.CreatedDateTime,
                        Subject = message?.Subject,
                        BodyContent = message?.Body?.Content,
                        HasAttachments = message?.HasAttachments,
                        Attachments = message?.Attachments,
                        From = message?.From?.EmailAddress,
                        ToRecipients = message?.ToRecipients,
                        CcRecipients = message?.CcRecipients,
                        BccRecipients = message?.BccRecipients,
                        SingleValueExtendedProperties = message?.SingleValueExtendedProperties
                    };

                    mailResponse.Add(mailResponseData);
                }

                res.StatusCode = (int)HttpStatusCode.OK;
                res.Message = $"Email threads fetched successfully!";
                // Subject comes from the first message in Graph's returned order, taken before the
                // list is reversed; Threads holds the same items in reverse of that order.
                res.Data = new { Subject = mailResponse?.FirstOrDefault()?.Subject, Threads = mailResponse.AsEnumerable().Reverse().ToList() };

                return res;
            }
            catch (Exception ex)
            {
                // Any failure, including one after some messages were already marked read, returns
                // only the exception message and no partial thread.
                res.StatusCode = (int)HttpStatusCode.InternalServerError;
                res.Message = ex.Message;
                return res;
            }
        }
    }
}
