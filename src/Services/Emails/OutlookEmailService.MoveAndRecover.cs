/*
 * Moves Outlook messages into a destination folder through Microsoft Graph. Both methods first
 * check the account with CheckEmailAccount and pass back any non-200 result unchanged. They then
 * build a Graph client from the account data with the Mail.Read and Mail.ReadWrite scopes.
 * MoveMessageAsync moves each listed message together with the other messages in its conversation,
 * while RecoverMessagesAsync moves only the listed ids. Either method returns 200 when its loop
 * finishes, or 500 with the exception text.
 */
using obnora.DTO.Emails;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Serialization;
using System.Web;

using Microsoft.Graph.Models.ODataErrors;

using Microsoft.AspNetCore.Hosting.Server;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Config;
using static System.Net.WebRequestMethods;
using Microsoft.Graph.Me.Messages.Item.Move;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
        /// <summary>
        /// Expands each listed id to the messages returned by a filter on its conversationId.
        /// Example: for ids [A, B], where A and B share a conversation of three messages, A's
        /// lookup moves all three. B is then found in movedIds and skipped, so three move requests
        /// are sent in total.
        /// </summary>
        public async Task<ResponseType> MoveMessageAsync(MoveMessageDto moveMessageDto)
        {
            ResponseType response = new ResponseType();
            try
            {
                var account = await CheckEmailAccount(moveMessageDto.AccountId);
                if (account.StatusCode != StatusCodes.Status200OK)
                {
                    response.StatusCode = account.StatusCode;
                    response.Message = account.Message;
                    return response;
                }

                // The account data is read as dynamic and handed straight to
                // SimpleTokenCredential, which supplies the Graph authentication.
                dynamic emailAccount = account.Data;

                var scopes = new[] { "Mail.Read", "Mail.ReadWrite" };
                var simpleToken = new SimpleTokenCredential(emailAccount);
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(simpleToken, scopes), Settings.GraphBaseUrl);

                // Only ids moved through a conversation lookup are recorded here, and later ids
                // from the same conversation are skipped. Ids moved through the else branch are
                // not recorded.
                var movedIds = new HashSet<string>();
                foreach (var messageId in moveMessageDto.MessageIds)
                {
                    if (movedIds.Contains(messageId))
                        continue;

                    // The message is fetched here to read its ConversationId, which drives the
                    // query below.
                    var system_message = await graphClient.Me.Messages[messageId].GetAsync();

                    if (system_message != null)
                    {
                        var messages = await graphClient.Me.Messages.GetAsync((requestConfiguration) =>
                        {
                            requestConfiguration.QueryParameters.Select = new string[] {
                            "id", "receivedDateTime", "conversationId", "importance", "bodyPreview","from","subject","hasAttachments","singleValueExtendedProperties"
                        };
                            // The filter is built by placing the fetched conversation id inside
                            // single quotes.
                            requestConfiguration.QueryParameters.Filter = $"conversationId eq '{system_message.ConversationId}'";
                        });

                        // Every message in the returned collection is moved with its own request
                        // to the same destination folder.
                        foreach (var message in messages.Value)
                        {
                            var move_message = new MovePostRequestBody
                            {
                                DestinationId = moveMessageDto.DestinationFolderId
                            };

                            var result = await graphClient.Me.Messages[message.Id].Move.PostAsync(move_message);
                            // The id is recorded only after its move call returns. A failing call
                            // throws into the catch block, so moves already made stay in place and
                            // the remaining ids are not attempted.
                            movedIds.Add(message.Id);
                        }
                    }
                    else
                    {
                        var move_message = new MovePostRequestBody
                        {
                            DestinationId = moveMessageDto.DestinationFolderId
                        };

                        var result = await graphClient.Me.Messages[messageId].Move.PostAsync(move_message);
                    }

                }

                // Success is reported only after every listed id has been handled without an
                // exception.
                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Message has been moved to the destination folder successfully!";
                return response;
            }
            catch (Exception e)
            {
                // Any failure partway through, including a Graph error, returns 500 with the
                // exception message, and earlier moves are not undone.
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = e.Message;
                return response;
            }
        }

        /// <summary>
        /// Moves each id on its own, with no conversation expansion and no check for duplicates, so
        /// a repeated id produces a second move request.
        /// </summary>
        public async Task<ResponseType> RecoverMessagesAsync(RecoverMessageDto recoverMessageDto)
        {
            ResponseType response = new ResponseType();
            try
            {
                var account = await CheckEmailAccount(recoverMessageDto.AccountId);

                if (account.StatusCode != StatusCodes.Status200OK)
                {
                    response.StatusCode = account.StatusCode;
                    response.Message = account.Message;
                    return response;
                }

                dynamic emailAccount = account.Data;

                var scopes = new[] { "Mail.Read", "Mail.ReadWrite" };
                var simpleToken = new SimpleTokenCredential(emailAccount);
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(simpleToken, scopes), Settings.GraphBaseUrl);

                foreach (var messageId in recoverMessageDto.Ids)
                {
                    var message = await graphClient.Me.Messages[messageId].GetAsync();

                    var move_message = new MovePostRequestBody
                    {
                        DestinationId = recoverMessageDto.DestinationFolderId
                    };

                    // The move is posted with the id exactly as it was given in the request.
                    var result = await graphClient.Me.Messages[messageId].Move.PostAsync(move_message);
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Message has been moved to the destination folder successfully!";
                return response;
            }
            catch (Exception e)
            {
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = e.Message;
                return response;
            }
        }
    }
}
