using System.Dynamic;
using obnora.Enums;
using obnora.Responses.emails;
using obnora.Utils.Config;
using Microsoft.Graph;
using Microsoft.Graph.Models;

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
            var graphClient = new GraphServiceClient(credential, scopes);

            var messages = await graphClient.Me.Messages.GetAsync(requestConfiguration =>
            {
                requestConfiguration.QueryParameters.Filter = $"conversationId eq '{conversationId?.Replace("'", "''")}'";
                requestConfiguration.QueryParameters.Select = new string[] { "id", "subject", "from", "toRecipients", "receivedDateTime", "isDraft", "bodyPreview", "body" };
            });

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
}
