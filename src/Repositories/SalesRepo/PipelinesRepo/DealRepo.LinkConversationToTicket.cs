/*
 * Tags every message in one email conversation with a ticket id, through the Microsoft Graph mail
 * API of the mailbox whose stored token is loaded from the database. Messages are fetched by
 * conversation id, following every result page, then each is patched one by one with a named
 * extended property and a non-focused inference classification.
 */
using obnora.Configurations;
using obnora.Utils.Config;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Environments = Microsoft.Extensions.Hosting.Environments;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        public async Task LinkConversationToTicket(string emailAccountId, string linkedConversationId, string pipelineId, string currentTicketId)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            try
            {
                var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
                var environment = scope.ServiceProvider.GetRequiredService<IHostEnvironment>();
                var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();

                // Any non-production host maps to Development, so the property name differs only
                // between production and everything else.
                string environmentName = environment.IsProduction() ? Environments.Production : Environments.Development;
                // The property name combines the environment and pipeline id, so one message can
                // hold a separate ticket link per pipeline and per environment.
                string linkedId = "String {24982ed4-9f0f-473d-8ee3-c046c78b9e94} Name " + environmentName + "LinkedTicket-" + pipelineId;

                // Guid.Parse throws FormatException when emailAccountId is not GUID text.
                var email = await context.Emails.Where(query => query.Id == Guid.Parse(emailAccountId)).FirstOrDefaultAsync();

                string[] scopes = new[] { "Mail.Read" };
                var credential = new SimpleTokenCredential(email.AccessToken);
                var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(credential, scopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                var messagesResponse = await graphClient.Me.Messages.GetAsync(requestConfiguration =>
                {
                    // Doubling single quotes escapes them inside the OData string literal, e.g.
                    // ab'c becomes 'ab''c'.
                    requestConfiguration.QueryParameters.Filter = $"conversationId eq '{linkedConversationId?.Replace("'", "''")}'";
                    requestConfiguration.QueryParameters.Expand = new[] { $"singleValueExtendedProperties($filter=id eq '{linkedId}')" };
                });

                var messages = messagesResponse?.Value?.ToList() ?? new List<Message>();

                // Graph returns results in pages; the loop follows each next link until none is
                // given, collecting every message before any update starts.
                while (!string.IsNullOrEmpty(messagesResponse?.OdataNextLink))
                {
                    messagesResponse = await graphClient.Me.Messages.WithUrl(messagesResponse.OdataNextLink).GetAsync();
                    messages.AddRange(messagesResponse?.Value ?? new List<Message>());
                }

                foreach (var message in messages)
                {
                    // Setting InferenceClassification to Other moves the message out of the
                    // Focused inbox view, and the extended property stores the ticket id under the
                    // pipeline-specific name.
                    var update = new Message
                    {
                        InferenceClassification = InferenceClassificationType.Other,
                        SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>
                        {
                            new SingleValueLegacyExtendedProperty
                            {
                                Id = linkedId,
                                Value = currentTicketId
                            }
                        }
                    };

                    var updatedMessage = await graphClient.Me.Messages[message.Id].PatchAsync(update);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
