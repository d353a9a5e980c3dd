/*
 * Marks a deal ticket as "Keep in Closed": it clears the ticket's new-message flag, writes an HTML
 * log entry with the reason, then uses the pipeline's linked mailbox to find untagged Graph
 * messages in the ticket's conversation and tags each one with an extended property. The database
 * work runs inside a transaction opened at the start and committed only after every message patch
 * succeeds. A missing ticket returns 404, a pipeline with no email record returns 409, and any
 * exception returns 500; all three roll back first.
 */
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Utils.Extensions;
using obnora.Utils.ResponseTypes;
using Hangfire;
using obnora.DTO;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using obnora.Utils.Config;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        private obnora.Utils.TokenClaims.IJwtToken _jwtService => _jwt;
        async public Task<Object> KeepInClosed(KeepInClosedRequest request)
        {
            var res = new ResponseType();
            // Changes saved inside this transaction stay uncommitted, so a later rollback also
            // undoes the cleared HasNewMessage flag.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                //<<=== Find current user ===>>
                var userId = _jwtService.ExtractUserId();
                // The user may be null; the log entry then shows an empty name.
                var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);

                //<<=== Clear the new message flag of the ticket. ===>>
                var ticket = await _context.Deals.FirstOrDefaultAsync(q => q.Id == request.TicketId);
                if (ticket == null)
                {
                    await transaction.RollbackAsync();
                    res.StatusCode = 404;
                    res.Message = "No such ticket found with the provided ticket id.";
                    return res;
                }
                ticket.HasNewMessage = false;
                await _context.SaveChangesAsync();
                // The user name and the reason are HTML-encoded before they go into the markup.
                await _dealLogRepo.CreatDealLog(userId, ticket.Id, $"<div style='font-family: Arial, sans-serif;font-size: 14px;'>" +
                    $"  <div><span style='font-weight: 500;font-size: 16px;'>{System.Net.WebUtility.HtmlEncode(user?.Name ?? "")} mark this ticket has \"Keep in Closed\"</span></div>" +
                    $"  <div style='font-size: 14px;'><span style='opacity: 60px'>Reason: </span>{System.Net.WebUtility.HtmlEncode(request.Reason)}</div>" +
                    $"</div>");

                var query = _context.Emails;
                // Only the first email record for the pipeline is used, so one mailbox and one
                // token serve the whole call.
                var email = await query.FirstOrDefaultAsync(qurey => qurey.PipelineId == request.PipelineId);
                if (email == null)
                {
                    await transaction.RollbackAsync();
                    res.StatusCode = 409;
                    res.Message = "No email account linked with this pipeline!";
                    return res;
                }

                //Microsoft Graph API
                var secret = email.AccessToken;
                var token = new SimpleTokenCredential(secret);
                string[] scopes = new[] { "Mail.Read" };
                var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(token!, scopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                // Any host that is not production counts as Development, so tags written from the
                // two environments are different.
                var environment = _environment.IsProduction() ? Environments.Production : Environments.Development;

                // The doubled braces produce literal braces. For pipeline 7 in production, the id
                // ends with "ProductionLinkedTicket-7".
                var linkedId = $"String {{24982ed4-9f0f-473d-8ee3-c046c78b9e94}} Name {environment}" + "LinkedTicket-" + request.PipelineId;

                //<<=== Find the conversation's emails that are not linked yet. ===>>
                var result = await graphClient.Me.Messages.GetAsync((requestConfiguration) =>
                {
                    // Messages that already carry this property are excluded, so a repeat call
                    // only tags messages that arrived since the last one.
                    requestConfiguration.QueryParameters.Filter
                        = $"conversationId eq '{ticket.LinkedConversationId}' " +
                        $"and (not singleValueExtendedProperties/any(ep: ep/id eq '{linkedId}'))";
                });

                // A null response yields an empty list; the loop is skipped and the ticket update
                // is still committed.
                var emails = result?.Value?.ToList() ?? new List<Message>();

                foreach (var message in emails)
                {
                    // The patch body holds only the tag property; the filter checks that the
                    // property is present, not what its value is.
                    var linkedEmail = new Message
                    {
                        SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>
                        {
                            new SingleValueLegacyExtendedProperty
                            {
                                Id = linkedId,
                                Value = null
                            }
                        },
                    };

                    // Graph patches are not part of the database transaction, so messages tagged
                    // before a failure stay tagged after the rollback.
                    await graphClient.Me.Messages[message.Id].PatchAsync(linkedEmail);
                }

                await transaction.CommitAsync();

                res.StatusCode = 200;
                res.Message = "Ticket updated successfully!";
                return res;

            }

            catch (Exception ex)
            {
                await transaction.RollbackAsync();

                res.StatusCode = 500;
                // The inner exception's message is preferred when there is one.
                res.Message = ex.InnerException?.Message ?? ex.Message;
                return res;
            }

        }
    }
}
