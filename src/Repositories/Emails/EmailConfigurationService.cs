/*
 * Searches and reads Outlook mail through Microsoft Graph, turning each Graph message into a
 * CrmMessageListResponse. The private thread lookup takes one access token and returns every
 * message in a single conversation, wrapped in a dynamic ExpandoObject with Message, StatusCode
 * and Data set. The public search loads the current user's connected outlook accounts from the
 * database and runs a subject-or-body filter against each mailbox in turn. It then merges the
 * hits, tagging each with its account id and provider. Both methods catch any exception and return
 * a server-error status carrying the exception message instead of throwing.
 */
using System.Dynamic;
using obnora.Enums;
using obnora.Responses.emails;
using obnora.Utils.Config;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Emails.Custom;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Repositories.Emails;

public partial class EmailConfigurationService : IEmailConfigurationService
{
    private async Task<ExpandoObject> GetOutlookMessageThreads(string accessToken, string conversationId)
    {
        dynamic response = new ExpandoObject();
        try
        {
            var scopes = new[] { "Mail.Read" };

            var credential = new SimpleTokenCredential(accessToken);
            var graphClient = new GraphServiceClient(Settings.GraphAuthentication(credential, scopes), Settings.GraphBaseUrl);

            var messages = await graphClient.Me.Messages.GetAsync(requestConfiguration =>
            {
                // Doubling single quotes keeps the id a valid OData string literal, so a'b is sent
                // as 'a''b'; a null conversationId leaves the quotes empty.
                requestConfiguration.QueryParameters.Filter = $"conversationId eq '{conversationId?.Replace("'", "''")}'";
                // Body is requested so that BodyContent can be filled; fields not listed here are
                // not returned by Graph.
                requestConfiguration.QueryParameters.Select = new string[] { "id", "subject", "from", "toRecipients", "receivedDateTime", "isDraft", "bodyPreview", "body" };
            });

            // Null-conditionals leave a field null when the sender, recipients or body are
            // missing, instead of throwing.
            var listResponse = messages.Value.Select(message => new CrmMessageListResponse
            {
                Id = message.Id,
                To = message.ToRecipients?.Select(query => query?.EmailAddress?.Address),
                From = message?.From?.EmailAddress?.Name,
                FromEmailAddress = message?.From?.EmailAddress?.Address,
                Subject = message?.Subject,
                ReceivedDate = message?.ReceivedDateTime,
                BodyPreview = message?.BodyPreview,
                ConversationId = message?.ConversationId,
                IsDraft = message?.IsDraft,
                BodyContent = message?.Body?.Content
            }).ToList();

            response.Message = "Message thread details fetched successfully!";
            response.StatusCode = (int)StatusCodesEnum.OK;
            response.Data = listResponse;

            return response;
        }
        catch (Exception exe)
        {
            response.StatusCode = (int)StatusCodesEnum.SERVER_ERROR;
            response.Message = exe.Message;
            return response;
        }
    }

    // Searches subject and body in the user's connected Outlook accounts: all of them, or the selected ones.
    public async Task<ResponseType> SearchAccountMessageAsync(SearchEmailAccountMessageDto searchEmailAccountMessageDto)
    {
        var response = new ResponseType();
        try
        {
            var authUserId = _jwt.ExtractUserId();
            // With Type All the AccountIds list is ignored; otherwise an id is searched only if it
            // also belongs to this user and is a connected outlook account, so other ids are
            // dropped.
            var all = searchEmailAccountMessageDto.Type == DTO.Emails.SearchMessageType.All;
            var accounts = await _context.Emails.AsNoTracking()
                .Where(query => query.UserId == authUserId && query.IsConnected && query.EmailServiceProvider == "outlook"
                    && (all || searchEmailAccountMessageDto.AccountIds.Contains(query.Id)))
                .ToListAsync();

            // Same quote doubling as the thread lookup; the one escaped text fills both contains
            // clauses.
            var text = searchEmailAccountMessageDto.Query.Replace("'", "''");
            var found = new List<CrmMessageListResponse>();
            // Accounts are searched one after another, each with a client built from its own
            // stored token; an exception from any account ends the whole search in the catch,
            // discarding results already gathered.
            foreach (var account in accounts)
            {
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(new SimpleTokenCredential(account.AccessToken!), new[] { "Mail.Read" }), Settings.GraphBaseUrl);
                var messages = await graphClient.Me.Messages.GetAsync(config =>
                    config.QueryParameters.Filter = $"contains(subject, '{text}') or contains(body/content, '{text}')");
                found.AddRange(messages!.Value!.Select(message => new CrmMessageListResponse
                {
                    Id = message.Id,
                    To = message.ToRecipients?.Select(query => query?.EmailAddress?.Address),
                    From = message.From?.EmailAddress?.Name,
                    FromEmailAddress = message.From?.EmailAddress?.Address,
                    Subject = message.Subject,
                    ReceivedDate = message.ReceivedDateTime,
                    BodyPreview = message.BodyPreview,
                    ConversationId = message.ConversationId,
                    IsDraft = message.IsDraft,
                    EmailAccountId = account.Id,
                    EmailProvider = account.EmailServiceProvider
                }));
            }

            // No hits, including when no account matched, gives 404 rather than 200 with an empty
            // list.
            if (found.Count == 0)
            {
                response.StatusCode = 404;
                response.Message = "No such messages found!";
                return response;
            }
            response.StatusCode = 200;
            response.Message = "Messages fetched successfully!";
            response.Data = found;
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
