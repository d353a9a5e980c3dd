/*
 * Toggles a per-message flag on Outlook messages through Microsoft Graph, stored as a named string
 * extended property, in two variants: block/unblock and pin/unpin. Both methods first get an
 * access token from CheckEmailAccount and build a Graph client with mail read and write scopes.
 * Then, for each id, they read the property's current value and patch the opposite one. A failed
 * account check returns its own status, full success returns 200, and any exception returns 500
 * with its message.
 */
using Azure.Core;
using obnora.DTO.Emails;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Graph.Me.Messages.Item;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
        public async Task<ResponseType> BlockMessageAsync(BlockMessageDto blockMessageDto)
        {
            ResponseType response = new ResponseType();
            try
            {
                // The result is dynamic, so StatusCode, Message and Data are resolved at run time;
                // a non-200 status and its message are passed through unchanged.
                dynamic accountResponse = await CheckEmailAccount(blockMessageDto.AccountId);
                if (accountResponse.StatusCode != 200)
                {
                    response.StatusCode = accountResponse.StatusCode;
                    response.Message = accountResponse.Message;
                    return response;
                }

                var accessToken = accountResponse.Data;
                List<string> scopes = new[] { "Mail.Read", "Mail.ReadWrite" }.ToList(); 
                var tokenCredential = new SimpleTokenCredential(accessToken);
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential!, scopes), Settings.GraphBaseUrl);

                foreach (string id in blockMessageDto.Ids)
                {
                    // The expand filter asks Graph to return only the IsBlocked property, so
                    // FirstOrDefault below picks that one when it exists.
                    var message = await graphClient.Me.Messages[id].GetAsync((requestConfiguration) =>
                    {
                        requestConfiguration.QueryParameters.Expand = new string[] { "singleValueExtendedProperties($filter=id eq 'String {24982ed4-9f0f-473d-8ee3-c046c78b6e64} Name IsBlocked')" };
                    });

                    var isBlockedValue = message.SingleValueExtendedProperties?.FirstOrDefault();
                    var previousValue = isBlockedValue?.Value;
                    // Anything other than exactly "blocked", including a missing property (null),
                    // becomes "blocked": a message never flagged is blocked on the first call and
                    // unblocked on the second.
                    var newValue = previousValue == "blocked" ? "unblocked" : "blocked";

                    // Every toggle also sets InferenceClassification to Other, whether the message
                    // is being blocked or unblocked; the pin path does not touch it.
                    Message newMessage = new Message
                    {
                        InferenceClassification = InferenceClassificationType.Other,
                        SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty?>
                        {
                            new SingleValueLegacyExtendedProperty
                            {
                                // This Id must match the expand filter string exactly, or the next
                                // read would not find the value written here.
                                Id = "String {24982ed4-9f0f-473d-8ee3-c046c78b6e64} Name IsBlocked",
                                Value = newValue
                            }
                        }
                    };
                    // The returned message is not used; only completion or an exception matters.
                    var updatedMessage = await graphClient.Me.Messages[id].PatchAsync(newMessage);
                }

                // Reached only after every id was patched; an empty Ids list also yields 200.
                response.StatusCode = 200;
                response.Message = $"The message(s) block/unblock status has been updated successfully!";
            }
            catch (Exception exp)
            {
                // Ids patched before the failing one keep their new value, since nothing is rolled
                // back.
                response.StatusCode = 500;
                response.Message = exp.Message;
            }
            return response;
        }

        public async Task<ResponseType> PinMessagesAsync(PinMessageDto pinMessageDto)
        {
            ResponseType response = new ResponseType();
            try
            {
                dynamic accountResponse = await CheckEmailAccount(pinMessageDto.AccountId);
                if (accountResponse.StatusCode != 200)
                {
                    response.StatusCode = accountResponse.StatusCode;
                    response.Message = accountResponse.Message;
                    return response;
                }

                var accessToken = accountResponse.Data;
                List<string> scopes = new[] { "Mail.Read", "Mail.ReadWrite" }.ToList();
                var tokenCredential = new SimpleTokenCredential(accessToken);
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential!, scopes), Settings.GraphBaseUrl);

                foreach (string id in pinMessageDto.Ids)
                {
                    var message = await graphClient.Me.Messages[id].GetAsync((requestConfiguration) =>
                    {
                        // Same pattern as blocking, with a different property set GUID and the
                        // name IsPinned.
                        requestConfiguration.QueryParameters.Expand = new string[] { "singleValueExtendedProperties($filter=id eq 'String {91802161-ffd5-447b-ac53-d9cc95be9de3} Name IsPinned')" };
                    });

                    var isBlockedValue = message.SingleValueExtendedProperties?.FirstOrDefault();
                    var previousValue = isBlockedValue?.Value;
                    // Same toggle rule: "pinned" becomes "unpinned", and any other value,
                    // including null, becomes "pinned".
                    var newValue = previousValue == "pinned" ? "unpinned" : "pinned";

                    Message newMessage = new Message
                    {
                        SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty?>
                        {
                            new SingleValueLegacyExtendedProperty
                            {
                                Id = "String {91802161-ffd5-447b-ac53-d9cc95be9de3} Name IsPinned",
                                Value = newValue
                            }
                        }
                    };
                    // This patch changes only the extended property.
                    var updatedMessage = await graphClient.Me.Messages[id].PatchAsync(newMessage);
                }

                response.StatusCode = 200;
                response.Message = $"The message(s) pin status has been updated successfully!";
            }
            catch (Exception exp)
            {
                // As with blocking, ids toggled before the exception stay toggled.
                response.StatusCode = 500;
                response.Message = exp.Message;
            }
            return response;
        }
    }
}
