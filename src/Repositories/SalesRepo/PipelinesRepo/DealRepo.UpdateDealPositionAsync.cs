/*
 * Reorders a pipeline's boards and the deals inside them from a client-supplied layout, all inside
 * one database transaction. Each board and deal gets an index from its position in the request,
 * and a deal that lands on a different board gets its move recorded and a log entry written. For
 * the first deal that arrives on a board from elsewhere, and only if that deal is linked to a mail
 * message, a reply-all can be sent through Microsoft Graph from the mailbox tied to the pipeline.
 * A closing job can also be scheduled through Hangfire. Graph failures are only logged, while any
 * other exception rolls everything back and yields a 500.
 */
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.DTO.Survey;
using obnora.Models;
using obnora.Utils.Config;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        /// <summary>
        /// Exposes the injected timezone helper under a second name; the template placeholders for
        /// the creation time read it through this property.
        /// </summary>
        private obnora.Utils.Helper.TimezoneHelpers.ITimezoneHelper _timeZoneConverter => _timezoneHelper;
        public async Task<DynamicResponseType<UpdateDealPositionResponse>> UpdateDealPositionAsync(Guid pipelineId, UpdateDealPositionRequestDto updateDealPositionRequestDto)
        {
            var response = new DynamicResponseType<UpdateDealPositionResponse>();
            // Every SaveChangesAsync below runs inside this transaction, so no board or deal
            // change is kept unless the commit at the end is reached.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // The user id and timezone come from the caller's token; the user row supplies the
                // name shown in move logs and may be null, which the null-conditional access in
                // the log text allows for.
                var currentUserId = _jwt.ExtractUserId();
                var currentUser = await _context.Users.FindAsync(currentUserId);
                ExtractParentId extractParentId = new(_context);
                var organizationId = await extractParentId.GetParentIdAsync(currentUserId);
                var timezone = _jwt.ExtractTimezone();

                var currentPipeline = await _context.Pipelines.FindAsync(pipelineId);
                // Nothing has been written yet, so returning here leaves the transaction to be
                // disposed by the using declaration without a commit.
                if (currentPipeline == null)
                {
                    response.StatusCode = 404;
                    response.Message = "The provided pipeline id doesn't exists in the server!";
                    return response;
                }
                else
                {
                    // Counts only boards that exist, so a missing board does not use up an index;
                    // for request boards [X, missing, Y], X gets 0 and Y gets 1.
                    var i = 0;
                    foreach (var board in updateDealPositionRequestDto.Boards)
                    {
                        var currentBoard = await _context.Boards.FindAsync(board.BoardId);
                        if (currentBoard == null)
                        {
                            continue;
                        }
                        else
                        {
                            // The board index is saved at once, before any of its deals are
                            // touched.
                            currentBoard.Index = i++;
                            _context.Boards.Update(currentBoard);
                            await _context.SaveChangesAsync();

                            // Deal indexes restart at zero for each board and follow the order of
                            // that board's deals in the request.
                            var j = 0;

                            // Reads the board's deals as they stand now, which already reflects
                            // deals moved away by boards handled earlier in this loop.
                            var deals = await _context.Deals.Where(d => d.BoardId == board.BoardId).ToListAsync();

                            var currentBoardDealIds = deals.Select(d => d.Id).ToList();
                            var incomingBoardDealIds = board.Deals.Select(d => d.DealId).ToList();

                            // Picks the first requested deal not yet on this board, or the default
                            // value when none is new; for current [A, B] and incoming [B, C, D]
                            // this is C, so only C can trigger a reply below.
                            var firstNewDealId = incomingBoardDealIds.Except(currentBoardDealIds).FirstOrDefault();

                            foreach (var deal in board.Deals)
                            {
                                // Board is included so the move log can name the board the deal is
                                // leaving, and Organization feeds the organization placeholder.
                                var currentDeal = await _context.Deals.Include(d => d.Board).Include(query => query.Organization).FirstOrDefaultAsync(d => d.Id == deal.DealId);

                                if (currentDeal == null)
                                {
                                    // One unknown deal id cancels the whole reorder, including
                                    // boards already processed, because the transaction is rolled
                                    // back before the 409 is returned.
                                    await transaction.RollbackAsync();
                                    response.StatusCode = 409;
                                    response.Message = "There are conflicts with the provided ticket Id, some of the provided ticket IDs doesn't exists in the server.";
                                    return response;
                                }
                                else
                                {
                                    // Move time, origin board and log are only set when the stored
                                    // board differs from the requested one; a deal that just
                                    // changes order on the same board gets only a new index.
                                    if (currentDeal.BoardId != board.BoardId)
                                    {
                                        // only when the board status is changed
                                        currentDeal.MovedAt = DateTime.UtcNow;
                                        // The old BoardId must be copied before it is overwritten,
                                        // and the log text reads the included board's name for the
                                        // same reason.
                                        currentDeal.MovedFromId = currentDeal.BoardId;
                                        currentDeal.UpdatedAt = DateTime.UtcNow;

                                        // creating a log for the ticket board transfer.
                                        await _context.DealLogs.CreatDealLog(currentUserId, currentDeal.Id,
                                            $@"<div style='font-family: Arial, sans-serif;font-size: 14px;'>
                            <div style='font-weight: 500;font-size: 16px;'>{System.Net.WebUtility.HtmlEncode(currentUser?.Name)} moved the ticket {(updateDealPositionRequestDto.TakeOwnership ? "and took ownership" : "(ownership unchanged)")}</div>
                            <div><span style='color: #666;'>Status changed from</span><span style='font-weight: 500;'> {System.Net.WebUtility.HtmlEncode(currentDeal.Board.Name)} </span> <span style='color: #666;'>to</span> &nbsp;<span style='font-weight: 500;'>{System.Net.WebUtility.HtmlEncode(currentBoard.Name)}</span></div>
                             ");
                                    }

                                    // The new board and index are saved for every deal whether or
                                    // not it moved, so the later mail steps cannot undo the
                                    // reposition.
                                    currentDeal.BoardId = board.BoardId;
                                    currentDeal.Index = j++;
                                    _context.Deals.Update(currentDeal);
                                    await _context.SaveChangesAsync();

                                    // Only the first newly arrived deal with a linked message id
                                    // goes on to the mail logic; all other deals stop here.
                                    if (firstNewDealId == currentDeal.Id && !string.IsNullOrWhiteSpace(currentDeal.LinkedMessageId))
                                    {
                                        // Uses the first mail account registered for the pipeline;
                                        // without one the deal gets no reply and the loop moves to
                                        // the next deal.
                                        var emailAccount = await _context.Emails.FirstOrDefaultAsync(qurey => qurey.PipelineId == currentBoard.PipelineId);
                                        if (emailAccount == null)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            var scopes = new[] { "Mail.Read" };
                                            // The stored access token of that account is wrapped
                                            // as the credential, so Graph's Me endpoint refers to
                                            // that account's mailbox.
                                            var tokenCredential = new SimpleTokenCredential(emailAccount.AccessToken);

                                            var _graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(tokenCredential, scopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                                            // getting the notification settings.
                                            var ARTemplates = await _context.ArTemplates.Include(query => query.ArTemplateConditions).Where(query => query.PipelineId == currentBoard.PipelineId && query.TriggerPoint == TriggerPointEnum.TicketMoving && query.ArTemplateConditions.Any(query => query.StatusValue == currentBoard.Id)).FirstOrDefaultAsync();

                                            // making a reply mail.
                                            if (ARTemplates == null)
                                            {
                                                // cancel the automation.
                                                if (currentDeal.Board.Name == "Closed")
                                                {
                                                    // With no template, a deal on a board named Closed
                                                    // still gets a closing job one minute later;
                                                    // Hangfire stores the call with its string arguments
                                                    // and runs it separately from this request.
                                                    BackgroundJob.Schedule(() => MarkThemClosed(pipelineId.ToString(), emailAccount.Id.ToString(), currentDeal.LinkedConversationId!, currentDeal.Id.ToString()), TimeSpan.FromMinutes(1));
                                                }
                                                continue;
                                            }
                                            else if (!ARTemplates.IsActive)
                                            {
                                                // cancel the automation.
                                                if (currentDeal.Board.Name == "Closed")
                                                {
                                                    // An inactive template is treated like a missing
                                                    // one: no reply, but the closing job is still
                                                    // scheduled for Closed.
                                                    BackgroundJob.Schedule(() => MarkThemClosed(pipelineId.ToString(), emailAccount.Id.ToString(), currentDeal.LinkedConversationId!, currentDeal.Id.ToString()), TimeSpan.FromMinutes(1));
                                                }
                                                continue;
                                            }
                                            else
                                            {
                                                var body = "";

                                                // An action delay that cannot be parsed throws here,
                                                // and the outer catch rolls back every position
                                                // change and returns 500.
                                                TimeSpan delayTime = TimeSpan.Parse(ARTemplates.ActionDelay);

                                                if (currentDeal.Board.Name != "Closed")
                                                {
                                                    // Placeholders are replaced one by one in the
                                                    // template body; the created-at value is the current
                                                    // time converted to the caller's timezone, and a
                                                    // missing organization yields an empty name.
                                                    body = ARTemplates.Body;
                                                    body = body.Replace("{{ticket_id}}", currentDeal.TicketId);
                                                    body = body.Replace("{{ticket_name}}", currentDeal.Name);
                                                    body = body.Replace("{{ticket_status}}", currentBoard.Name);
                                                    body = body.Replace("{{created_at}}", _timeZoneConverter.ConvertToLocalTime(DateTime.UtcNow, userTimezone: timezone).ToString());
                                                    body = body.Replace("{{organization_name}}", currentDeal?.Organization?.Name ?? "");

                                                    try
                                                    {
                                                        // A reply-all draft has to be created first, then
                                                        // its body is patched with the filled template, and
                                                        // only then is it sent; sending before the patch
                                                        // would send the draft without that body.
                                                        var createReplyAllPostRequestBody = new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody { };

                                                        // creating a reply-all draft for the message.
                                                        var replyedmail = await _graphClient.Me.Messages[currentDeal.LinkedMessageId].CreateReplyAll.PostAsync(createReplyAllPostRequestBody);

                                                        // setting the reply body.
                                                        var inReplyedmail = new Microsoft.Graph.Models.Message
                                                        {
                                                            Body = new ItemBody
                                                            {
                                                                ContentType = BodyType.Html,
                                                                Content = body,
                                                            }
                                                        };

                                                        // updating the draft mail.
                                                        await _graphClient.Me.Messages[replyedmail?.Id].PatchAsync(inReplyedmail);

                                                        // Sending the actual message.
                                                        await _graphClient.Me.Messages[replyedmail?.Id].Send.PostAsync();

                                                        replyedmail = null;

                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Graph errors stop only the reply, the failure is
                                                        // logged, and the reorder still commits.
                                                        _logger.LogInformation("FAILED WHILE: Creating a reply for a message....");
                                                        _logger.LogError(ex.Message);
                                                    }
                                                    finally
                                                    {
                                                        _graphClient = null;
                                                        body = null;
                                                    }
                                                }
                                                else if (currentDeal.Board.Name == "Closed")
                                                {
                                                    // For closing moves the reply carries a survey link
                                                    // built from the frontend base URL, the pipeline's
                                                    // first survey and an encrypted token.
                                                    var frontendUrl = _configuration["Frontend:URL"];
                                                    var currentSurvey = _context.Surveys.FirstOrDefault(x => x.PipelineId == currentPipeline.Id);
                                                    var surveyId = Uri.EscapeDataString(((currentSurvey?.Id ?? Guid.Empty).ToString()));
                                                    // The token is the deal id serialized to JSON and
                                                    // then encrypted, and it is URL-escaped so it stays
                                                    // intact as a query-string value.
                                                    var token = Uri.EscapeDataString(EncryptionHelper.Encrypt(System.Text.Json.JsonSerializer.Serialize(new CustomerSurveyTokenVM { TicketId = currentDeal.Id.ToString() })));

                                                    var publicLink = $"{frontendUrl}/sales/surveys/user-survey?surveyId={surveyId}&token={token}";


                                                    body = ARTemplates.Body;
                                                    body = body.Replace("{{ticket_id}}", currentDeal.TicketId);
                                                    body = body.Replace("{{ticket_name}}", currentDeal.Name);
                                                    body = body.Replace("{{ticket_status}}", currentBoard.Name);
                                                    body = body.Replace("{{created_at}}", _timeZoneConverter.ConvertToLocalTime(DateTime.UtcNow, userTimezone: timezone).ToString());
                                                    body = body.Replace("{{organization_name}}", currentDeal?.Organization?.Name ?? "");
                                                    // Same placeholders as the non-closing reply, plus
                                                    // the survey link, which only this branch fills.
                                                    body = body.Replace("{{survey_link}}", publicLink);

                                                    try
                                                    {
                                                        var createReplyAllPostRequestBody = new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody
                                                        {
                                                        };

                                                        // Create the reply to the message
                                                        var replyedmail = await _graphClient.Me.Messages[currentDeal.LinkedMessageId].CreateReplyAll.PostAsync(createReplyAllPostRequestBody);

                                                        // Set the message body to a draft to send
                                                        var inReplyedmail = new Microsoft.Graph.Models.Message
                                                        {
                                                            Body = new ItemBody
                                                            {
                                                                ContentType = BodyType.Html,
                                                                Content = body,
                                                            }
                                                        };

                                                        // Update draft message
                                                        await _graphClient.Me.Messages[replyedmail?.Id].PatchAsync(inReplyedmail);


                                                        // Sending happens before the job is scheduled, so if
                                                        // any Graph step throws, the closing job for this
                                                        // deal is never scheduled.
                                                        await _graphClient.Me.Messages[replyedmail?.Id].Send.PostAsync();

                                                        // Schedules the closing job one minute after the
                                                        // reply is sent, using the same arguments as the
                                                        // branches without a template.
                                                        BackgroundJob.Schedule(() => MarkThemClosed(pipelineId.ToString(), emailAccount.Id.ToString(), currentDeal.LinkedConversationId!, currentDeal.Id.ToString()), TimeSpan.FromMinutes(1));

                                                        replyedmail = null;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Only the exception message is logged, and the loop
                                                        // continues with the next deal.
                                                        _logger.LogError(ex.Message);
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The commit is reached only after every requested board and deal has been
                // handled; mail already sent through Graph does not depend on it.
                await transaction.CommitAsync();
                response.StatusCode = 204;
                response.Message = "Positions updated successfully!";
                return response;

            }
            catch (Exception ex)
            {
                // Any exception not caught above discards all saved positions and logs, and the
                // inner exception's message, when present, becomes the response message.
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
