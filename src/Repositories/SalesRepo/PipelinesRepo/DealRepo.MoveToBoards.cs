/*
 * Moves a deal (called a ticket in messages) to another board of the same pipeline inside one
 * database transaction. It checks that the deal and target board exist and that remarks are given
 * for stages that need them, then updates the deal and writes an HTML log entry. If the deal has a
 * linked mail message and an active auto-reply template matches the target board, it sends a
 * reply-all through Microsoft Graph, adding a survey link for the Closed board. The transaction is
 * committed only after all of this succeeds; every early return or exception rolls it back.
 */
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using System.Security.Claims;
using System.Text.Json;
using Azure.Core;
using AutoMapper;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.DTO.Survey;
using obnora.Models;
using obnora.Utils.Config;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Graph.Me.Messages.Item.CreateReplyAll;
using Twilio.Base;
using Twilio.Rest.Chat.V2.Service;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class DealRepo : IDealRepo
{
        /// <summary>
        /// Short aliases over the injected helpers, used below for timezone conversion and deal
        /// logging.
        /// </summary>
        private obnora.Utils.Helper.TimezoneHelpers.ITimezoneHelper _datetime => _timezoneHelper;
        private IDealLogRepo _dealLog => _dealLogRepo;
    /// <summary>
    /// Returns 200 on success, 404 for a missing deal or board, 409 for missing remarks and 500
    /// with the exception text for any failure.
    /// </summary>
    public async Task<DynamicResponseType<DeleteDealResponseType>> MoveToBoards(MoveToBoardDto dto)
    {
        // Transaction to ensure that the deal is only moved if the email is sent successfully.
        // Otherwise rolling back changes
        var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            // The caller's id comes from the JWT; the deal lookup is scoped to the parent id
            // resolved from it, so users under the same parent reach the same deals.
            var userId = _jwt.ExtractUserId();
            var currentUserId = await new ExtractParentId(_context).GetParentIdAsync(userId);

            // Used only for the name shown in the log; if no user is found, the name is left
            // blank.
            var currentUser = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
            var timezone = _jwt.ExtractTimezone();

            // Fetching the current deal
            var currentDeal = await _context.Deals
                .Include(query => query.Board).ThenInclude(query => query.Pipeline)
                .Include(query => query.DealReasons).ThenInclude(query => query.Reason)
                .Include(query => query.DealReasons).ThenInclude(query => query.ReasonRemark)
                .Include(query => query.Organization)
                .FirstOrDefaultAsync(query => query.Id == dto.DealId && query.UserId == currentUserId && query.Board.PipelineId == dto.PipelineId);

            // If current deal doesn't exist
            if (currentDeal == null)
            {
                // Nothing has been written yet, so rolling back just closes the transaction before
                // returning.
                await transaction.RollbackAsync();
                return new DynamicResponseType<DeleteDealResponseType>
                {
                    StatusCode = 404,
                    Message = $"Ticket with Id/Slug '{dto.DealId}' not found!"
                };
            }

            // Fetching the current board
            var currentBoardName = await _context.Boards.Where(b => b.Id == dto.BoardId && b.PipelineId == dto.PipelineId).Select(b => b.Name).FirstOrDefaultAsync();
            // Both board queries use the same id-and-pipeline filter, so a board in another
            // pipeline counts as not found.
            var currentBoard = await _context.Boards.FirstOrDefaultAsync(b => b.Id == dto.BoardId && b.PipelineId == dto.PipelineId);

            if (currentBoard == null)
            {
                await transaction.RollbackAsync();
                return new DynamicResponseType<DeleteDealResponseType>
                {
                    StatusCode = 404,
                    Message = $"Board with Id '{dto.BoardId}' not found!"
                };
            }

            // Matching ignores case, so "closed" or "ON HOLD" also require remarks.
            var isRemarkMandatory = currentBoardName != null && (currentBoardName.Equals("Closed", StringComparison.OrdinalIgnoreCase) ||
                                     currentBoardName.Equals("Escalated", StringComparison.OrdinalIgnoreCase) ||
                                     currentBoardName.Equals("On Hold", StringComparison.OrdinalIgnoreCase) ||
                                     currentBoardName.Equals("Retrieval", StringComparison.OrdinalIgnoreCase));

            // check if board requires remarks
            if (isRemarkMandatory && string.IsNullOrWhiteSpace(dto.Remarks))
            {
                // Returns 409 when a remark-required stage gets empty or whitespace-only remarks.
                await transaction.RollbackAsync();
                return new DynamicResponseType<DeleteDealResponseType>
                {
                    StatusCode = 409,
                    Message = $"Please provide remarks for this stage."
                };
            }

            // Keeps the previous board id before it is overwritten, so the log can name the board
            // the deal came from.
            var boardId = currentDeal.BoardId;

            currentDeal.MovedAt = DateTime.UtcNow;
            currentDeal.MovedFromId = currentDeal.BoardId;
            currentDeal.BoardId = dto.BoardId;
            currentDeal.UpdatedAt = DateTime.UtcNow;
            // Remarks are stored only for the four remark-required stages; other moves leave the
            // deal's existing remarks unchanged.
            if (isRemarkMandatory) currentDeal.Remarks = dto.Remarks;

            // Moving to Closed stamps the close time; any other target clears it, so a reopened
            // deal has no close time.
            if (string.Equals(currentBoardName, "Closed", StringComparison.OrdinalIgnoreCase))
                currentDeal.TicketClosedAt = DateTime.UtcNow; // Deal Closed At.
            else
                currentDeal.TicketClosedAt = null;

            // The changes are saved inside the open transaction and stay uncommitted until
            // CommitAsync below.
            _context.Deals.Update(currentDeal);

            await _context.SaveChangesAsync();

            // Fetch Last Board after the Update.
            var lastBoardName = _context.Boards.Where(query => query.Id == boardId).FirstOrDefault()?.Name ?? "";

            // Create Log
            string logDescription =
                  $"<div style='font-family: Arial, sans-serif;font-size: 14px;'>" +
                     $"  <div style='font-weight: 500;font-size: 16px;'>{currentUser?.Name} updated the ticket</div>" +
                     $"  <div><span style='color: #666;'>Status changed from</span><span style='font-weight: 500;'> {lastBoardName} </span> <span style='color: #666;'>to</span> &nbsp;<span style='font-weight: 500;'>{currentBoardName}</span></div>" +
                     $"</div>";

            // When remarks were required and given, a second layout replaces the first and adds
            // the remarks, HTML-encoded, below the status change.
            if (isRemarkMandatory && !string.IsNullOrWhiteSpace(dto.Remarks))
            {
                logDescription =
                    $"<div style='font-family: Arial, sans-serif;font-size: 14px;'>\r\n" +
                    $"  <div><span style='font-weight: 500;font-size: 16px;'>{currentUser?.Name} updated the ticket</span></div>\r\n" +
                    $"  <div><span style='color: #666;'>Status changed from</span> &nbsp;<span style='font-weight: 500;'> {lastBoardName} to {currentBoardName}</span></div>\r\n" +
                    $"</div>\r\n\r\n" +
                    $"<div>\r\n    <span style='color: #666;'>Remarks</span>\r\n    <span style='font-weight: 500;'>{System.Net.WebUtility.HtmlEncode(dto.Remarks)}</span>\r\n</div>";
            }

            // The log is written before any email is sent, so a later Graph failure still reaches
            // the rollback below.
            await _dealLog.CreatDealLog(userId, currentDeal.Id, logDescription);

            // Auto Reply
            if (!string.IsNullOrWhiteSpace(currentDeal.LinkedMessageId))
            {
                // Fetch ARTemplate if there is any related to the current board
                var arTemplate = await _context.ArTemplates
                    .Include(query => query.ArTemplateConditions)
                    .Where(query => query.PipelineId == currentBoard.PipelineId && query.TriggerPoint == Utils.Enums.TriggerPointEnum.TicketMoving && query.ArTemplateConditions.Any(query => query.StatusValue == currentBoard.Id))
                    .FirstOrDefaultAsync();
                    
                // The template must belong to the same pipeline, use the TicketMoving trigger and
                // have a condition whose StatusValue is the target board id; only the first match
                // is used, and an inactive one sends nothing.
                if (arTemplate != null && arTemplate.IsActive)
                {
                    string autoReplyBody = "";

                    // ActionDelay must parse as a TimeSpan; if it does not, the exception goes to
                    // the catch block and the move is rolled back.
                    var actionDelay = TimeSpan.Parse(arTemplate.ActionDelay);

                    var currentPipelineId = currentBoard.PipelineId.ToString();

                    // This branch needs both the request's AutoReply flag and a target board named
                    // exactly "In Progress", compared case-sensitively; the Closed branch below
                    // does not check AutoReply.
                    if (dto.AutoReply && currentBoardName == "In Progress")
                    {
                        // Placeholders are replaced literally; for example "Ticket {{ticket_id}}
                        // is now {{ticket_status}}" becomes "Ticket T-1 is now In Progress" for
                        // TicketId "T-1".
                        autoReplyBody = arTemplate.Body;
                        autoReplyBody = autoReplyBody.Replace("{{ticket_id}}", currentDeal.TicketId);
                        autoReplyBody = autoReplyBody.Replace("{{ticket_name}}", currentDeal.Name);
                        autoReplyBody = autoReplyBody.Replace("{{ticket_status}}", currentBoard.Name);
                        // {{created_at}} gets the current UTC time converted to the timezone taken
                        // from the caller's JWT, not the deal's creation time.
                        autoReplyBody = autoReplyBody.Replace("{{created_at}}", _datetime.ConvertToLocalTime(DateTime.UtcNow, timezone).ToString());
                        autoReplyBody = autoReplyBody.Replace("{{organization_name}}", currentDeal?.Organization?.Name ?? "");

                        // Send Auto Reply Email
                        var mail = await _context.Emails.FirstOrDefaultAsync(qurey => qurey.PipelineId == Guid.Parse(currentPipelineId));

                        var scopez = new[] { "Mail.Read" };

                        var tokenCredentialz = new SimpleTokenCredential(mail.AccessToken);

                        var graphServiceClientz = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(tokenCredentialz, scopez), obnora.Utils.Config.Settings.GraphBaseUrl);

                        var replyPostz = new CreateReplyAllPostRequestBody();

                        // Graph's createReplyAll makes a draft reply to the linked message; the
                        // draft must exist before its body can be set and sent.
                        var replyMessagez = await graphServiceClientz.Me.Messages[currentDeal.LinkedMessageId]
                            .CreateReplyAll.PostAsync(replyPostz);
                        
                        var updatedMessagez = new Microsoft.Graph.Models.Message
                        {
                            Body = new Microsoft.Graph.Models.ItemBody
                            {
                                ContentType = Microsoft.Graph.Models.BodyType.Html,
                                Content = autoReplyBody
                            }
                        };
                            
                        // The patch replaces the draft body with the filled template as HTML,
                        // before the send call below.
                        await graphServiceClientz.Me.Messages[replyMessagez?.Id].PatchAsync(updatedMessagez);


                        // Send the message
                        await graphServiceClientz.Me.Messages[replyMessagez?.Id].Send.PostAsync();
                    }
                    // If the current board name is 'Closed' send customer survey
                    else if (currentDeal.Board.Name == "Closed")
                    {
                        // Build Frontend survey url
                        var frontendBaseUrl = _configuration["Frontend:URL"];

                        // Falls back to Guid.Empty if the board or pipeline navigation is missing.
                        var pipelineId = currentDeal?.Board?.Pipeline?.Id ?? Guid.Empty;

                        // Takes the first survey of the pipeline; if none exists, the link carries
                        // an empty Guid as surveyId.
                        var survey = _context.Surveys
                            .Where(x => x.PipelineId == pipelineId)
                            .FirstOrDefault();

                        var surveyId = Uri.EscapeDataString(survey?.Id.ToString() ?? Guid.Empty.ToString());

                        // The token is JSON holding the deal's Guid Id (not its TicketId),
                        // encrypted and then URL-escaped so it can be passed in the query string.
                        var tokenSurvey = Uri.EscapeDataString(
                                            EncryptionHelper.Encrypt(
                                                JsonSerializer.Serialize(
                                                    new CustomerSurveyTokenVM
                                                    {
                                                        TicketId = currentDeal?.Id.ToString()
                                                    }
                                                )
                                            )
                                        );
                        var url = $"{frontendBaseUrl}/sales/surveys/user-survey?surveyId={surveyId}&token={tokenSurvey}";

                        autoReplyBody = arTemplate.Body;
                        autoReplyBody = autoReplyBody.Replace("{{ticket_id}}", currentDeal.TicketId);
                        autoReplyBody = autoReplyBody.Replace("{{ticket_name}}", currentDeal.Name);
                        autoReplyBody = autoReplyBody.Replace("{{ticket_status}}", currentBoard.Name);
                        autoReplyBody = autoReplyBody.Replace("{{created_at}}", _datetime.ConvertToLocalTime(DateTime.UtcNow, timezone).ToString());
                        autoReplyBody = autoReplyBody.Replace("{{organization_name}}", currentDeal?.Organization?.Name ?? "");
                        // Same placeholders as the In Progress reply, plus {{survey_link}} for the
                        // survey URL.
                        autoReplyBody = autoReplyBody.Replace("{{survey_link}}", url);

                        // The survey reply uses the same Graph sequence as above: load the
                        // pipeline mailbox token, create a reply-all draft, patch its body, then
                        // send.
                        var maill = await _context.Emails.FirstOrDefaultAsync(qurey => qurey.PipelineId == Guid.Parse(currentPipelineId));

                        var scopezz = new[] { "Mail.Read" };

                        var tokenCredentialzz = new SimpleTokenCredential(maill.AccessToken);

                        var graphServiceClientzz = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(tokenCredentialzz, scopezz), obnora.Utils.Config.Settings.GraphBaseUrl);

                        var replyPostzz = new CreateReplyAllPostRequestBody();

                        var replyMessagezz = await graphServiceClientzz.Me.Messages[currentDeal.LinkedMessageId]
                            .CreateReplyAll.PostAsync(replyPostzz);

                        var updatedMessagezz = new Microsoft.Graph.Models.Message
                        {
                            Body = new Microsoft.Graph.Models.ItemBody
                            {
                                ContentType = Microsoft.Graph.Models.BodyType.Html,
                                Content = autoReplyBody
                            }
                        };

                        await graphServiceClientzz.Me.Messages[replyMessagezz?.Id].PatchAsync(updatedMessagezz);

                        // Send the message
                        await graphServiceClientzz.Me.Messages[replyMessagezz?.Id].Send.PostAsync();
                    }
                }
            }

            // Commit happens only after the log and any auto-reply have gone through, so a failed
            // send leaves the deal on its old board.
            await transaction.CommitAsync();
        
            return new DynamicResponseType<DeleteDealResponseType>
            {
                StatusCode = 200,
                Message = $"Ticket moved to {currentBoardName} successfully!"
            };
        }
        catch (System.Exception ex)
        {
            // Any exception, from the database or from Graph, undoes the move; the inner
            // exception's message is returned if one exists.
            await transaction.RollbackAsync();
            return new DynamicResponseType<DeleteDealResponseType>
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
        }
    }
}
