/*
 * Both methods follow the same path. First they check the account with CheckEmailAccount and stop
 * early with its status and message if that is not 200. Then they build a Graph client from the
 * account data, using a token credential and mail read and write scopes, and call the signed-in
 * user's message endpoints. Any exception along the way is returned as status 500 with the
 * exception's message. UpdateEmailImportanceAsync patches the importance of each listed message,
 * and CreateDraftReplyAsync creates a reply draft and maps it into a ListMessageResponse.
 */
using System;
using System.Threading.Tasks;
using obnora.DTO.Emails;
using obnora.Responses.emails;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using Microsoft.Graph.Me.Messages.Item.CreateReply;
using Microsoft.Graph.Me.Messages.Item.Move;
using Microsoft.Graph.Models;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails
{
    public partial class OutlookEmailService: IEmailService
    {
        /// <summary>
        /// Sets the same Importance on every id in MessageIds, with one PATCH per message in list
        /// order. If one patch throws, earlier messages stay updated, later ones are skipped, and
        /// the caller gets 500. An empty id list makes no Graph call and still returns 200.
        /// </summary>
        public async Task<ResponseType> UpdateEmailImportanceAsync(MarkAsImportantDto markAsImportantDto)
        {
            var response = new ResponseType();
            try
            {
                var checkResult = await CheckEmailAccount(markAsImportantDto.AccountId);
                // A non-200 result from the account check is passed through unchanged, so the
                // caller sees the check's own status and message and no Graph client is built.
                if (checkResult.StatusCode != 200)
                {
                    response.StatusCode = checkResult.StatusCode;
                    response.Message = checkResult.Message;
                    return response;
                }
                
                // Because the value is dynamic, the constructor below is bound at runtime, so a
                // data shape it cannot accept fails as an exception and is reported as 500.
                dynamic accountData = checkResult.Data;

                string[] scopes = new[] { "Mail.Read",  "Mail.ReadWrite"};
                var tokenCredential = new SimpleTokenCredential(accountData);
                
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential, scopes), Settings.GraphBaseUrl);

                foreach(var messageId in  markAsImportantDto.MessageIds)
                {
                     // The patch body sets only Importance, so the PATCH leaves the message's
                     // other properties as they are.
                     var inferenceClassification = new Message
                    {
                        Importance =markAsImportantDto.Importance,
                    };
                    
                    await graphClient.Me.Messages[messageId]
                            .PatchAsync(inferenceClassification);
                }
                
                response.StatusCode = 200;
                // The message text is the same whatever importance was sent, even a lower one.
                response.Message = "Email has been marked as important!";
                return response;;
                
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                response.Message = e.Message;
                return response;;
            }
            
        }
        
        /// <summary>
        /// Creates a reply draft to the message with the given Id in the account's mailbox and
        /// returns it, mapped to ListMessageResponse, in Data.
        /// </summary>
        public async Task<ResponseType> CreateDraftReplyAsync(CreateDraftReplyDto createDraftReplyDto)
        {
            var response = new ResponseType();
            try
            {
                var checkResult = await CheckEmailAccount(createDraftReplyDto.AccountId);
                if (checkResult.StatusCode != 200)
                {
                    response.StatusCode = checkResult.StatusCode;
                    response.Message = checkResult.Message;
                    return response;
                }
                
                dynamic accountData = checkResult.Data;

                string[] scopes = new[] { "Mail.Read",  "Mail.ReadWrite"};
                var tokenCredential = new SimpleTokenCredential(accountData);
                
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential, scopes), Settings.GraphBaseUrl);

                // With no fields set, the draft is created with no added comment or message
                // properties, so its content is what Graph generates for the reply.
                var moveRequestBody = new CreateReplyPostRequestBody
                {
                   
                };
                    
                var result = await graphClient.Me.Messages[createDraftReplyDto.Id].CreateReply.PostAsync(moveRequestBody); 
                
                // Fields up to CreatedDateTime are read from result directly, so a null result
                // throws here and becomes 500; the later ?. operators only guard From and Body.
                // Importance becomes its enum name as text, or an empty string if unset.
                var replyMessage = new ListMessageResponse{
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
                        BodyContent = result?.Body?.Content
                };
                
                response.StatusCode = 200;
                response.Message = "A draft reply has been created!";
                response.Data = replyMessage;
                return response;;
                
            }
            catch (Exception e)
            {
                // Failures from Graph or from the mapping all end here as 500 with only the
                // exception message, and Data is left unset.
                response.StatusCode = 500;
                response.Message = e.Message;
                return response;;
            }
            
        }
    }
}
