/*
 * Sends an existing Outlook draft through Microsoft Graph after filling its profile placeholders,
 * and records the reply on the linked deal. CheckEmailAccount must answer 200 for the account, and
 * its Data is the access token the Graph client is built on. The conversation is counted first so
 * that the deal's first-response time is stamped only for a first reply; then the draft body is
 * patched and the draft is sent. After a fixed pause, the sent copy may be found by its label
 * extension and linked to a deal, organization or contact. A deal log entry is written before
 * answering 202.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Text.Json;
using System.Threading.Tasks;
using AutoMapper;
using obnora.DTO;
using obnora.DTO.Emails;
using obnora.Models;
using obnora.Utils.Config;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Google;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Google.Apis.Auth.OAuth2;
using Microsoft.Graph.Models;
using MimeKit;
using Newtonsoft.Json;
using Microsoft.AspNetCore.SignalR;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails;

public partial class OutlookEmailService : IEmailService
{
    public async Task<ResponseType> SendDraftMessageAsync(SendDraftMessageDto sendDraftMessageDto)
    {
        var responseType = new ResponseType();

        try
        {
            // The user lookups below run before this account check is acted on.
            dynamic checkEmailAccountResponse = await CheckEmailAccount(sendDraftMessageDto.AccountId);

            // jwt token
            var userId = _jwtToken.ExtractUserId();
            var currentUser = await _context.Users.FindAsync(userId);

            var userParentId = await new ExtractParentId(_context).GetParentIdAsync(userId);

            if (checkEmailAccountResponse.StatusCode != 200)
            {
                responseType.StatusCode = checkEmailAccountResponse.StatusCode;
                responseType.Message = checkEmailAccountResponse.Message;
                return responseType;
            }

            var userBranding = "";
            // A user whose parent id differs from their own is a sub-user and is branded with
            // their designation; the top-level user is branded "Admin".
            if (userParentId != userId)
            {
                userBranding = currentUser?.Designation ?? "";
            }
            else
            {
                userBranding = "Admin";
            }

            var accessToken = checkEmailAccountResponse.Data;
            string[] scopes = new[]
            {
                "Mail.Read",
                "Mail.ReadWrite",
            };

            var credentials = new SimpleTokenCredential(accessToken);
            var graphClient = new GraphServiceClient(Settings.GraphAuthentication(credentials, scopes), Settings.GraphBaseUrl);
            
            // A failing Graph call here lands in the final catch, which answers 400 with this same
            // message.
            var message = await graphClient.Me.Messages[sendDraftMessageDto.Id].GetAsync();

            if (message == null)
            {
                responseType.StatusCode = 404;
                responseType.Message = "Failed to send the message! Invalid message id provided.";
                return responseType;
            }

            // microsoft api is little weird, sometimes (i don't know why) some random draft email starts being shown as conversationId, 
            // and original conversationId is lost, 
            // so i must check from the early on.
            var conversationId = sendDraftMessageDto.ConversationId;
            var result = await graphClient.Me.Messages.GetAsync(x =>
            {
                // Single quotes in the id are doubled, which is how OData escapes them inside a
                // string literal. Only subject and id are selected, since just the count is used.
                x.QueryParameters.Filter = $"conversationId eq '{conversationId?.Replace("'", "''")}'";
                x.QueryParameters.Select = ["subject", "id"];
            });

            // At most one message in the conversation is taken as a first reply: the deal named by
            // CurrentTicketId gets FirstResponseTime set to the UTC now and IsResponded set. A
            // null result skips this, and an unknown deal id is ignored.
            if (result?.Value is { Count: <= 1 })
            {
                var thisDeal =
                    await _context.Deals.FirstOrDefaultAsync(query =>
                        query.Id == sendDraftMessageDto.CurrentTicketId);

                if (thisDeal is not null)
                {
                    thisDeal.FirstResponseTime = DateTime.UtcNow;
                    thisDeal.IsResponded = true;
                    _context.Deals.Update(thisDeal);
                    await _context.SaveChangesAsync();
                }
            }


            var finalDescription = message.Body?.Content;

            // String.Replace with a null value removes the placeholder, so a missing user, name or
            // email leaves that spot blank; the phone falls back to an empty string explicitly. A
            // draft with no body stays null.
            finalDescription = finalDescription?.Replace("{{ profile.name }}", currentUser?.Name).Replace("{{ profile.email }}", currentUser?.Email).Replace("{{ profile.designation }}", userBranding).Replace("{{ profile.phone }}", (currentUser?.Phone ?? ""));
            
            var messageToBeSent = new Message
            {
                Body = new ItemBody
                {
                    ContentType = BodyType.Html, // Specify the content type
                    Content = finalDescription // The message body content
                },
                InferenceClassification = InferenceClassificationType.Other
            };

            // The draft is patched before it is sent, so the filled-in body is what goes out.
            await graphClient.Me.Messages[message.Id].PatchAsync(messageToBeSent);

            await graphClient.Me.Messages[sendDraftMessageDto.Id]
                .Send
                .PostAsync(); //no return

            var random = new Random();
            // Next(4, 5) has an exclusive upper bound, so it always returns 4 and the wait is 4
            // seconds; the wait comes before the Sent Items lookup below.
            var randomDelay = random.Next(4, 5);
            await Task.Delay(randomDelay * 1000);

            if (!string.IsNullOrEmpty(sendDraftMessageDto.AttachmentType))
            {
                var identifierKey = sendDraftMessageDto.IdentifierKey;
                var newEmailIdentifierValue = sendDraftMessageDto.IdentifierValue;

                // Any failure in the lookup or save is swallowed, so the send is still reported as
                // successful, just without the link.
                try
                {
                    // The sent copy is found by the fixed open extension whose custom property
                    // pairs IdentifierKey with IdentifierValue, both quote-escaped.
                    var checkMessage = await graphClient.Me.MailFolders["sentItems"].Messages.GetAsync(x =>
                    {
                        x.QueryParameters.Filter =
                            $"extensions/any(e: e/id eq 'Microsoft.OutlookServices.OpenTypeExtension.Com.XertexLabs.ezCRM.Ticketing.EmailLabel' and e/CustomProperties/any(p: p/key eq '{identifierKey?.Replace("'", "''")}' and p/value eq '{newEmailIdentifierValue?.Replace("'", "''")}'))";
                        x.QueryParameters.Select = ["id"];
                    });
                    // If no match has shown up yet, no link is stored; with several matches, the
                    // first is used.
                    if (checkMessage != null && checkMessage.Value?.Count > 0)
                    {
                        var firstCheckedMessage = checkMessage.Value.FirstOrDefault();
                        var newDoc = new EmailMessage();
                        newDoc.MessageId = firstCheckedMessage!.Id;
                        newDoc.EmailId = sendDraftMessageDto.AccountId;
                        // The type is compared in lower case, so "Deal" and "deal" both link a
                        // deal. An unknown type still saves the row with only the message and
                        // account set.
                        switch (sendDraftMessageDto.AttachmentType?.ToLower())
                        {
                            case "deal":
                                newDoc.DealId = sendDraftMessageDto.AttachmentId;
                                break;
                            case "organization":
                                newDoc.OrganizationId = sendDraftMessageDto.AttachmentId;
                                break;
                            case "contact":
                                newDoc.ContactId = sendDraftMessageDto.AttachmentId;
                                break;
                        }
                        
                        _context.EmailMessages.Add(newDoc);
                        await _context.SaveChangesAsync();
                    }
                }
                catch (Exception)
                {
                }
            }

            // The log entry names the sender and, from TakeOwnership, says whether ownership was
            // taken; it is written against CurrentTicketId.
            await _dealLogRepo.CreatDealLog(userId, sendDraftMessageDto.CurrentTicketId, 
                    $"<div style='font-family: Arial, sans-serif;font-size: 14px;'>" +
                    $"  <div>" +
                    $"<span style='font-weight: 500;font-size: 16px;'>{currentUser?.Name} sent an email reply {(sendDraftMessageDto.TakeOwnership ? "and took ownership" : "(ownership unchanged)")}</span>" +
                    $"</div>" +
                    $"</div>" 
                );

            responseType.StatusCode = 202;
            responseType.Message = "Email has been sent successfully!";

            return responseType;
        }
        catch (Exception)
        {
            // Every exception, including one thrown after the message was already sent, is
            // answered with this 400 and invalid-id message.
            responseType.StatusCode = 400;
            responseType.Message = "Failed to send the message! Invalid message id provided.";
            return responseType;
        }
    }
}
