/*
 * Deletes batches of messages and schedules existing drafts for later sending, both through
 * Microsoft Graph on behalf of a linked mail account. Each operation first checks the account with
 * CheckEmailAccount and passes back its status and message unchanged when that status is not 200.
 * It then builds a GraphServiceClient from the account data with mail read and write scopes.
 * Scheduling also fills profile placeholders in the draft body from the signed-in Graph user,
 * patches the draft, posts the send and writes a deal log entry for the ticket. Exceptions are
 * caught and returned as ResponseType results.
 */
using obnora.Configurations;
using obnora.DTO.Emails;
using obnora.Models;
using obnora.Repositories;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.Utils;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Google.Apis.Auth.OAuth2;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.Messages;
using System.Net.Mime;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
        /// <summary>
        /// Deletes the ids one Graph call at a time, in order. If a call throws partway, earlier
        /// messages stay deleted and the response is 500 carrying the exception text.
        /// </summary>
        public async Task<ResponseType> DeleteMessagesAsync(DeleteMessageDto deleteMessageDto)
        {
            ResponseType response = new ResponseType();

            try
            {
                // The result is typed dynamic here, and only its StatusCode, Message and Data are
                // read.
                dynamic emailAccount = await CheckEmailAccount(deleteMessageDto.AccountId);

                if (emailAccount.StatusCode != 200)
                {
                    response.StatusCode = emailAccount.StatusCode;
                    response.Message = emailAccount.Message;

                    return response;
                }

                var accountData = emailAccount.Data;
                var scopes = new[] { "Mail.Read", "Mail.ReadWrite" };

                var credential = new SimpleTokenCredential(accountData!);

                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(credential, scopes), Settings.GraphBaseUrl);

                // An empty Ids collection makes no Graph calls and still returns 200.
                foreach (var messageId in deleteMessageDto.Ids)
                {
                    await graphClient.Me.Messages[messageId].DeleteAsync();
                }

                response.StatusCode = 200;
                response.Message = "Email(s) removed successfully!";
                response.Data = null;

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;

                return response;
            }
        }

        public async Task<ResponseType> ScheduleSendMessageAsync(ScheduleSendMessageDto scheduleSendMessageDto)
        {
            ResponseType response = new ResponseType();

            try
            {
                var authUserId = _jwtToken.ExtractUserId();

                // FindAsync may return null. authUser is only read through ?. in the log text, so
                // a missing user leaves the name blank instead of failing.
                var authUser = await _context.Users.FindAsync(authUserId);

                dynamic emailAccount = await CheckEmailAccount(scheduleSendMessageDto.AccountId);

                if (emailAccount.StatusCode != 200)
                {
                    response.StatusCode = emailAccount.StatusCode;
                    response.Message = emailAccount.Message;

                    return response;
                }

                // This check runs after the account check, so an account error is reported ahead
                // of a missing ticket id.
                if (scheduleSendMessageDto.CurrentTicketId == Guid.Empty)
                {
                    response.StatusCode = 400;
                    response.Message = "Please provide a ticket id!";

                    return response;
                }

                var accountData = emailAccount.Data;
                var scopes = new[] { "Mail.Read", "Mail.ReadWrite" };

                var credential = new SimpleTokenCredential(accountData!);

                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(credential, scopes), Settings.GraphBaseUrl);

                // Convert the input time to DateTime
                string input = scheduleSendMessageDto.ScheduleTime;

                // Unparseable input throws here and ends in the catch with a 400. The parsed value
                // is later written with the round-trip "o" format.
                DateTime parsedScheduledTime = DateTime.Parse(input);

                // Fetch the message
                var message = await graphClient.Me.Messages[scheduleSendMessageDto.Id].GetAsync();
                // Returns 404 without patching or sending anything.
                if (message == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Failed to send the message! Invalid message id provided.";

                    return response;
                }

                // Update the body with user profile data
                var user = await graphClient.Me.GetAsync();
                var name = user!.DisplayName;
                var email = user.Mail;
                var designation = user.JobTitle;
                var phoneNumber = user.MobilePhone;
                var defaultBody = message.Body!.Content;
                // Each placeholder is replaced by the matching Graph profile field. When that
                // field is null, string.Replace removes the placeholder instead of inserting text.
                var body = defaultBody!.Replace("{{ profile.name }}", name)
                                   .Replace("{{ profile.email }}", email)
                                   .Replace("{{ profile.designation }}", designation)
                                   .Replace("{{ profile.phoneNumber }}", phoneNumber);

                // The patched body is always sent as HTML, whatever content type the draft had
                // before.
                var renderedMessage = new Message
                {
                    Body = new ItemBody
                    {
                        ContentType = BodyType.Html,
                        Content = body
                    },
                    InferenceClassification = InferenceClassificationType.Other,
                    SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>
                    {
                        new SingleValueLegacyExtendedProperty
                        {
                            // The property id is used exactly as written, and its value is the
                            // scheduled time.
                            Id = "SystemTime 0x3FEF",
                            Value = parsedScheduledTime.ToString("o")
                        }
                    }
                };

                // Send the patch request
                var result = await graphClient.Me.Messages[scheduleSendMessageDto.Id].PatchAsync(renderedMessage);

                // The send is posted only after the patch returns. This means the message goes out
                // with the rendered body and the scheduled-time property already saved.
                await graphClient.Me.Messages[scheduleSendMessageDto.Id].Send.PostAsync();

                // The log entry is written after sending. If it throws, the message has already
                // been sent but the caller receives the 400 from the catch.
                await _dealLogRepo.CreatDealLog(authUserId, scheduleSendMessageDto.CurrentTicketId, $"<div style='font-family: Arial, sans-serif;font-size: 14px;'>" +
                $"  <div><span style='font-weight: 500;font-size: 16px;'>{authUser?.Name} scheduled an email reply {(scheduleSendMessageDto.TakeOwnership ? "and took ownership" : "(ownership unchanged)")}</span></div>" +
                $"</div>");

                response.StatusCode = 200;
                response.Message = "Email has been scheduled!";
                // Data is the message object returned by the patch call.
                response.Data = result;

                return response;
            }
            catch (Exception)
            {
                // Every exception in this method gets this same 400 response and message.
                response.StatusCode = 400;
                response.Message = "Failed to update the message! Invalid message id provided";

                return response;
            }
        }
    }
}
