/*
 * Manages how stored email messages are tagged and linked, through the shared EF Core context
 * `_context`, and fetches single messages from Outlook. Labels hold an array of message ids that
 * is merged into or filtered. Deals, organizations and contacts are each linked to a message by
 * their own EmailMessage row, which is added or removed. ClosedMessages rows keep an open or
 * closed flag per message id. Each database-backed method looks up rows, changes them, then calls
 * SaveChangesAsync, and wraps the outcome in a ResponseType whose status code, message and data
 * report success, a 404 or 409 case, or a caught exception as a 500 carrying the exception text.
 */
using System.Dynamic;
using obnora.Configurations;
using obnora.DTO.Emails.Custom;
using obnora.Models;
using obnora.Responses.emails;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using Google.Apis.Auth.OAuth2.Responses;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Graph.Me.Messages.Item.Reply;
using MimeKit;

namespace obnora.Repositories.Emails;

public partial class EmailConfigurationService : IEmailConfigurationService
{
    /// <summary>
    /// Adds message ids to one label of one account by merging them into the label's stored id
    /// array; the label must match both AccountId and LabelId, otherwise a 404 is returned and
    /// nothing is saved.
    /// </summary>
    public async Task<ResponseType> MoveToLabelAsync(MoveToLabelDto moveToLabelDto)
    {
        var response = new ResponseType();
        try
        {
            var label = await _context.Labels
                .Where(query => query.EmailId == moveToLabelDto.AccountId && query.Id == moveToLabelDto.LabelId)
                .FirstOrDefaultAsync();

            if (label == null)
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                response.Message = "No such label found on the server!";

                return response;
            }

            if (label.Messages != null)
            {
                // Merges old and new ids and drops duplicates, so stored ids a and b plus incoming
                // b and c become the three ids a, b and c.
                label.Messages = label.Messages.Concat(moveToLabelDto.MessageIds).Distinct().ToArray();
            }
            else
            {
                // With no stored array yet, the incoming array is stored as given, so any
                // duplicates in it are kept.
                label.Messages = moveToLabelDto.MessageIds;
            }

            // Update marks the label's columns as modified, so SaveChangesAsync writes the
            // replaced array.
            _context.Labels.Update(label);
            await _context.SaveChangesAsync();

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "Message move to label successfully!";
            // The updated label entity, with its merged ids, is returned to the caller.
            response.Data = label;

            return response;
        }
        catch(Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;

            return response;
        }
    }

    /// <summary>
    /// Removes the given message ids from one label of one account, matching the label the same way
    /// MoveToLabelAsync does.
    /// </summary>
    public async Task<ResponseType> RemoveMessageFromLabelAsync(RemoveFromLabelDto removeFromLabelDto)
    {
        var response = new ResponseType();
        try
        {
            var label = await _context.Labels
                .Where(query => query.EmailId == removeFromLabelDto.AccountId && query.Id == removeFromLabelDto.LabelId)
                .FirstOrDefaultAsync();

            if (label == null)
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                response.Message = "No such label found on the server!";

                return response;
            }

            if (label.Messages != null)
            {
                // Keeps only ids absent from the request, so stored a, b and c with b requested
                // leave a and c; ids that are not in the label are ignored.
                label.Messages = label.Messages.Where(message => !removeFromLabelDto.MessageIds.Contains(message)).ToArray();
            }

            // Runs even when the label had no stored array, so that case still saves and reports
            // 200 with an unchanged label.
            _context.Labels.Update(label);
            await _context.SaveChangesAsync();

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "Messages removed from label successfully!";
            response.Data = label;

            return response;
        }
        catch(Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;

            return response;
        }
    }

    /// <summary>
    /// Links a message to a deal by inserting an EmailMessage row holding the message id, deal id
    /// and account id.
    /// </summary>
    public async Task<ResponseType> AttachDealAsync(AttachDealDto attachDealDto)
    {
        var response = new ResponseType();
        try
        {
            var isExist = await _context.EmailMessages.Where(
                query => query.MessageId == attachDealDto.MessageId &&
                        query.DealId == attachDealDto.DealId &&
                        query.EmailId == attachDealDto.EmailAccountId
                )
                .FirstOrDefaultAsync();

            // A conflict is raised only when this exact message, deal and account combination
            // already exists, so the same message can still be linked to a different deal.
            if(isExist != null)
            {
                response.StatusCode = StatusCodes.Status409Conflict;
                response.Message = "You can't add deal with this message, There is already a deal linked with the message!";
                return response;
            }

            // Only the deal column is set, leaving OrganizationId and ContactId at their defaults,
            // so each kind of link lives in its own row.
            EmailMessage entity = new EmailMessage()
            {
                MessageId = attachDealDto.MessageId,
                DealId = attachDealDto.DealId,
                EmailId = attachDealDto.EmailAccountId,
            };

            _context.EmailMessages.Add(entity);
            await _context.SaveChangesAsync();

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "Message has been linked with the deal successfully!";
            response.Data = null;

            return response;
        }
        catch(Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;
            
            return response;
        }
    }

        /// <summary>
        /// Undoes AttachDealAsync by deleting the row that matches message, deal and account; it
        /// takes the same DTO as attaching.
        /// </summary>
        public async Task<ResponseType> DetachDealAsync(AttachDealDto attachDealDto)
    {
        var response = new ResponseType();
        try
        {
            var isExist = await _context.EmailMessages.Where(
                query => query.MessageId == attachDealDto.MessageId &&
                        query.DealId == attachDealDto.DealId &&
                        query.EmailId == attachDealDto.EmailAccountId
                )
                .FirstOrDefaultAsync();

            if(isExist == null)
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                response.Message = "There is no such deal linked with this message!";
                return response;
            }

            // Deletes the whole row found; if several rows match, only the first one returned is
            // removed.
            _context.EmailMessages.Remove(isExist);
            await _context.SaveChangesAsync();

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "The deal has been detached successfully!";
            response.Data = null;

            return response;
        }
        catch(Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;
            
            return response;
        }
    }

    /// <summary>
    /// Links a message to an organization by inserting an EmailMessage row that also records the
    /// account id.
    /// </summary>
    public async Task<ResponseType> AttachOrganizationAsync(AttachOrganizationDto attachOrganizationDto)
    {
        var response = new ResponseType();
        try
        {
            // This check matches only message and organization, not the account, so a link saved
            // under any account produces the 409.
            var isExist = await _context.EmailMessages.Where(
                query => query.MessageId == attachOrganizationDto.MessageId &&
                        query.OrganizationId == attachOrganizationDto.OrganizationId
                )
                .FirstOrDefaultAsync();

            if(isExist != null)
            {
                response.StatusCode = StatusCodes.Status409Conflict;
                response.Message = "You can't add organization with this message, There is already an organization linked with the message!";
                return response;
            }

            EmailMessage entity = new EmailMessage()
            {
                MessageId = attachOrganizationDto.MessageId,
                OrganizationId = attachOrganizationDto.OrganizationId,
                EmailId = attachOrganizationDto.EmailAccountId,
            };

            _context.EmailMessages.Add(entity);
            await _context.SaveChangesAsync();

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "Message has been linked with the organization successfully!";
            response.Data = null;

            return response;
        }
        catch(Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;
            
            return response;
        }
    }

        /// <summary>
        /// Undoes AttachOrganizationAsync; unlike the attach check, the lookup here also requires
        /// the account id to match.
        /// </summary>
        public async Task<ResponseType> DetachOrganizationAsync(AttachOrganizationDto attachOrganizationDto)
    {
        var response = new ResponseType();
        try
        {
            var isExist = await _context.EmailMessages.Where(
                query => query.MessageId == attachOrganizationDto.MessageId &&
                        query.OrganizationId == attachOrganizationDto.OrganizationId &&
                        query.EmailId == attachOrganizationDto.EmailAccountId
                )
                .FirstOrDefaultAsync();

            if(isExist == null)
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                response.Message = "There is no such organization linked with this message!";
                return response;
            }

            _context.EmailMessages.Remove(isExist);
            await _context.SaveChangesAsync();

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "The organization has been detached successfully!";
            response.Data = null;

            return response;
        }
        catch(Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;
            
            return response;
        }
    }

        /// <summary>
        /// Links a message to a contact by inserting an EmailMessage row with the contact and
        /// account ids.
        /// </summary>
        public async Task<ResponseType> AttachContactAsync(AttachContactDto attachContactDto)
    {
        var response = new ResponseType();
        try
        {
            // As with organizations, the duplicate check ignores the account id and matches only
            // message and contact.
            var isExist = await _context.EmailMessages.Where(
                query => query.MessageId == attachContactDto.MessageId &&
                        query.ContactId == attachContactDto.ContactId
                )
                .FirstOrDefaultAsync();

            if(isExist != null)
            {
                response.StatusCode = StatusCodes.Status409Conflict;
                response.Message = "You can't add contact with this message, There is already a contact linked with the message!";
                return response;
            }

            EmailMessage entity = new EmailMessage()
            {
                MessageId = attachContactDto.MessageId,
                ContactId = attachContactDto.ContactId,
                EmailId = attachContactDto.EmailAccountId,
            };

            _context.EmailMessages.Add(entity);
            await _context.SaveChangesAsync();

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "Message has been linked with the contact successfully!";
            response.Data = null;

            return response;
        }
        catch(Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;
            
            return response;
        }
    }

    /// <summary>
    /// Undoes AttachContactAsync by deleting the first row matching message, contact and account,
    /// or returns 404 when none matches.
    /// </summary>
    public async Task<ResponseType> DetachContactAsync(AttachContactDto attachContactDto)
    {
        var response = new ResponseType();
        try
        {
            var isExist = await _context.EmailMessages.Where(
                query => query.MessageId == attachContactDto.MessageId &&
                        query.ContactId == attachContactDto.ContactId &&
                        query.EmailId == attachContactDto.EmailAccountId
                )
                .FirstOrDefaultAsync();

            if(isExist == null)
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                response.Message = "There is no such contact linked with this message!";
                return response;
            }

            _context.EmailMessages.Remove(isExist);
            await _context.SaveChangesAsync();

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "The contact has been detached successfully!";
            response.Data = null;

            return response;
        }
        catch(Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;
            
            return response;
        }
    }

    /// <summary>
    /// Toggles the closed flag for each listed message id. The changes are staged in the loop and
    /// written by a single SaveChangesAsync call at the end.
    /// </summary>
    public async Task<ResponseType> OpenCloseMessage(OpenCloseMessageDto openCloseMessageDto)
    {
        var response = new ResponseType();
        try
        {
            foreach(var id in openCloseMessageDto.Ids)
            {
                // The lookup is by message id alone and goes to the database, so rows added
                // earlier in this same loop are not found by it.
                var oldEntity = await _context.ClosedMessages.Where(query => query.MessageId == id)
                .FirstOrDefaultAsync();
                
                // A message with no row yet counts as open, so its first toggle creates a row
                // already closed under the request's account.
                if(oldEntity == null)
                {
                    var newEntity = new ClosedMessage()
                    {
                        MessageId = id,
                        IsClosed = true,
                        EmailId = openCloseMessageDto.AccountId
                    };
                    _context.ClosedMessages.Add(newEntity);
                }else{
                    // Existing rows flip, so repeated calls alternate a message between closed and
                    // open: closed, then open, then closed again.
                    oldEntity.IsClosed = !oldEntity.IsClosed;
                    _context.ClosedMessages.Update(oldEntity);
                }
            }
            await _context.SaveChangesAsync();

            response.StatusCode = StatusCodes.Status200OK;
            response.Message = "The message(s) open/close status has been updated successfully!";
            response.Data = null;

            return response;
        }
        catch(Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;
            
            return response;
        }
    }

    /// <summary>
    /// Returns the result of GetPipelinesAsync unchanged; the local response is only used when that
    /// call throws.
    /// </summary>
    public async Task<ResponseType> PipelineListWithBoardsAsync()
    {
        var response = new ResponseType();
        try
        {
            // the pipelines with their boards, as GetPipelinesAsync lists them for the user's visibility
            response = await GetPipelinesAsync();
        }
        catch(Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;
        }

        return response;
    }

    /// <summary>
    /// Fetches one message from the signed-in user's Outlook mailbox through Microsoft Graph and
    /// returns a dynamic object with Message, StatusCode and Data members instead of a
    /// ResponseType.
    /// </summary>
    private async Task<ExpandoObject> GetOutlookMessage(string accessToken, string messageId)
    {
        dynamic response = new ExpandoObject();

        try
        {
            // This Mail.Read scope and the credential built from the caller's access token are
            // handed to Settings.GraphAuthentication to build the client.
            var scopes = new[] { "Mail.Read" };

            var credentials = new SimpleTokenCredential(accessToken);

            // Create the Microsoft Graph client with the static token
            var graphClient = new GraphServiceClient(Settings.GraphAuthentication(credentials, scopes), Settings.GraphBaseUrl);

            // Fetch the message from the user's mailbox
            var message = await graphClient.Me.Messages[messageId].GetAsync((requestConfiguration) =>
            {
                // Select limits the response to these fields, so any other property of the
                // returned message is left unset.
                requestConfiguration.QueryParameters.Select = new string[] { "id", "isDraft", "toRecipients", "from", "subject", "receivedDateTime", "bodyPreview", "body", "conversationId" };
            });

            // Maps the Graph message onto CrmMessageListResponse: From takes the sender's display
            // name, FromEmailAddress the sender's address, and To the address of each recipient,
            // with null-conditional access so missing parts give null values instead of
            // exceptions.
            var custMessage = new CrmMessageListResponse
            {
                Id = message.Id,
                To = message.ToRecipients?.Select(query => query?.EmailAddress?.Address),
                From = message.From?.EmailAddress?.Name,
                FromEmailAddress = message.From?.EmailAddress?.Address,
                Subject = message.Subject,
                ReceivedDate = message.ReceivedDateTime,
                BodyPreview = message.BodyPreview,
                BodyContent = message.Body?.Content,
                ConversationId = message.ConversationId,
                IsDraft = message.IsDraft
            };

            response.Message = "Message details fetched successfully!";
            response.StatusCode = StatusCodes.Status200OK;
            // Data carries the mapped message only on success; the error path sets just StatusCode
            // and Message.
            response.Data = custMessage;

            return response;
        }
        catch(Exception ex)
        {
            // Any failure, including errors raised by the Graph request, ends here and is reported
            // as a 500 with the exception message.
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.Message;

            return response;
        }
    }
}
