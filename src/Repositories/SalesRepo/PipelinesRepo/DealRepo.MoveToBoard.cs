/*
 * Moves a ticket, stored as a Deal row, to another board of the same pipeline inside one database
 * transaction. It checks ownership, the target board and any required remarks before it changes
 * anything. After the deal row is saved, it builds an HTML activity entry, may send a templated
 * reply-all through Microsoft Graph on the thread in LinkedMessageId, and writes the entry through
 * the deal log repository. Only then is the transaction committed, after which a Hangfire job may
 * be scheduled and an audit record written. Each outcome is reported through the response's
 * StatusCode and Message.
 */
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using System.Data;
using System.Text.Json;
using Azure.Core;
using CsvHelper;
using obnora.DTO.Sales.PipelineDto.DealDto;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.DTO.Survey;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Validations;
using FluentValidation;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Message = Microsoft.Graph.Models.Message;
using ItemBody = Microsoft.Graph.Models.ItemBody;
using BodyType = Microsoft.Graph.Models.BodyType;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        /// <summary>
        /// Read-only alias over an injected member, so the code below can use _dateTimeHelper,
        /// _config and _auditlogRepo; each read returns the same instance as the member it wraps.
        /// </summary>
        private obnora.Utils.Helper.TimezoneHelpers.ITimezoneHelper _dateTimeHelper => _timezoneHelper;
        private IConfiguration _config => _configuration;
        private obnora.Repositories.GlobalModulesRepo.IAuditLogRepo _auditlogRepo => _auditLogRepo;
        /// <summary>
        /// Returns 404 for a missing deal or board and 200 with no change when the deal already
        /// sits on the target board. It returns 409 for missing remarks or a concurrency clash, 500
        /// for any other exception, and 200 with the new status name on success.
        /// </summary>
        public async Task<DynamicResponseType<DeleteDealResponseType>> MoveToBoard(MoveToBoardDto dto)
        {
            // The transaction spans the deal update and the deal log write. Each return path
            // before the commit calls RollbackAsync itself, and the using declaration disposes the
            // transaction when the method exits.
            using var transaction = await _dbContext.Database.BeginTransactionAsync();
            var res = new DynamicResponseType<DeleteDealResponseType>();

            try
            {
                // The caller's id and timezone come from the JWT. userId is the id recorded in the
                // deal log and the audit log, while tzid is used only to format the {{created_at}}
                // placeholder.
                var userId = _jwt.ExtractUserId();
                var tzid = _jwt.ExtractTimezone();
                var parentIdHelper = new ExtractParentId(_dbContext);
                // Deals are matched on this resolved id, not on userId: the ownership filter below
                // compares d.UserId with whatever GetParentIdAsync returns for the caller.
                var currentUserId = await parentIdHelper.GetParentIdAsync(userId);
                // Used only for the name in the log header; a missing user yields an empty name
                // rather than an error.
                var currentUser = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == userId);
                // The deal must match the id, belong to the resolved owner and currently sit on a
                // board of dto.PipelineId. Board.Pipeline is loaded for the survey lookup in the
                // Closed branch, and Organization for the {{organization_name}} placeholder.
                var deal = await _dbContext.Deals
                    .Include(d => d.Board)
                        .ThenInclude(b => b.Pipeline)
                    .Include(d => d.DealReasons)
                        .ThenInclude(r => r.Reason)
                    .Include(d => d.DealReasons)
                        .ThenInclude(r => r.ReasonRemark)
                    .Include(d => d.Organization)
                    .FirstOrDefaultAsync(d => d.Id == dto.DealId && d.UserId == currentUserId && d.Board.PipelineId == dto.PipelineId);
                // A deal filtered out by ownership or by pipeline gets the same 404 as one whose
                // id does not exist.
                if (deal is null)
                {
                    await transaction.RollbackAsync();
                    res.StatusCode = StatusCodes.Status404NotFound;
                    res.Message = "Ticket not found!";
                    return res;
                }

                // currentBoard is looked up by id alone, and board by id and pipeline together.
                // The template, mailbox and placeholder code further down reads currentBoard,
                // while the validation and name checks read board.
                var currentBoard = await _dbContext.Boards.FirstOrDefaultAsync(b => b.Id == dto.BoardId);
                var board = await _dbContext.Boards.Where(b => b.Id == dto.BoardId && b.PipelineId == dto.PipelineId).FirstOrDefaultAsync();

                // Runs before the board null check. Because the deal query already tied
                // deal.BoardId to dto.PipelineId, a matching id means board was found too, so the
                // "this status" fallback only applies when board or its name is null.
                if (deal.BoardId == dto.BoardId)
                {
                    await transaction.RollbackAsync();
                    res.StatusCode = StatusCodes.Status200OK;
                    res.Message = $"Ticket is already in {board?.Name ?? "this status"}!";
                    return res;
                }

                // Reached when the target id does not exist or belongs to a different pipeline
                // than the one in the request.
                if (board is null)
                {
                    await transaction.RollbackAsync();
                    res.StatusCode = StatusCodes.Status404NotFound;
                    res.Message = "Board not found!";
                    return res;
                }

                var boardName = board.Name;
                // Moving into Closed, Escalated, On Hold or Retrieval, in any letter case, needs
                // non-blank remarks. For example, "on hold" with Remarks set to two spaces returns
                // 409, while Open with no remarks passes.
                if ((boardName.Equals("Closed", StringComparison.OrdinalIgnoreCase) ||
                        boardName.Equals("Escalated", StringComparison.OrdinalIgnoreCase) ||
                        boardName.Equals("On Hold", StringComparison.OrdinalIgnoreCase) ||
                        boardName.Equals("Retrieval", StringComparison.OrdinalIgnoreCase)) && string.IsNullOrWhiteSpace(dto.Remarks))
                {
                    await transaction.RollbackAsync();
                    res.StatusCode = StatusCodes.Status409Conflict;
                    res.Message = "Please provide remarks for this stage.";
                    return res;
                }

                // The old board id and name are captured before BoardId is overwritten, for the
                // log text and the audit message; a board with no name found becomes an empty
                // string.
                var oldBoardId = deal.BoardId;
                var oldBoardName = await _dbContext.Boards
                    .Where(b => b.Id == oldBoardId)
                    .Select(b => b.Name)
                    .FirstOrDefaultAsync() ?? "";

                // MovedFromId keeps the previous board so the move can be traced later; both
                // timestamps are UTC.
                deal.MovedAt = DateTime.UtcNow;
                deal.MovedFromId = deal.BoardId;
                deal.BoardId = dto.BoardId;
                deal.UpdatedAt = DateTime.UtcNow;

                // Same four names as the validation above, so remarks are known to be non-blank
                // whenever isRemarkStage is true. Other stages keep whatever Remarks the deal
                // already had.
                bool isRemarkStage =
                        boardName.Equals("Closed", StringComparison.OrdinalIgnoreCase) ||
                        boardName.Equals("Escalated", StringComparison.OrdinalIgnoreCase) ||
                        boardName.Equals("On Hold", StringComparison.OrdinalIgnoreCase) ||
                        boardName.Equals("Retrieval", StringComparison.OrdinalIgnoreCase);
                if (isRemarkStage)
                {
                    deal.Remarks = dto.Remarks;
                }

                // deal.Board is the navigation loaded with the deal before BoardId was reassigned,
                // and no EF Core call has run since, so its name is still the previous board's.
                bool isClosedStageNow = boardName.Equals("Closed", StringComparison.OrdinalIgnoreCase);
                bool wasClosedStageBefore = deal.Board.Name.Equals("Closed", StringComparison.OrdinalIgnoreCase);

                // For example, Open to Closed stamps TicketClosedAt, and Closed to In Progress
                // clears both TicketClosedAt and HasNewMessage. Escalated to On Hold touches
                // neither, and Closed to Closed never reaches here because of the same-board
                // check.
                if (isClosedStageNow && !wasClosedStageBefore)
                {
                    deal.TicketClosedAt = DateTime.UtcNow;
                }
                else if (!isClosedStageNow && wasClosedStageBefore)
                {
                    deal.TicketClosedAt = null;
                    deal.HasNewMessage = false;
                }

                // A concurrency clash is turned into a flag, so the rollback and 409 happen
                // outside the inner catch; any other save error falls through to the outer catch
                // as a 500.
                int result = 0;
                try
                {
                    // Update marks every property of the deal as modified, so the save writes the
                    // whole row rather than only the fields changed above.
                    _dbContext.Deals.Update(deal);
                    await _dbContext.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    result = 1;
                }

                if (result == 1)
                {
                    await transaction.RollbackAsync();
                    res.StatusCode = StatusCodes.Status409Conflict;
                    res.Message = "Ticket was modified by another user. Please refresh and try again.";
                    return res;
                }

                // The header names the acting user and both status names. Remarks are appended
                // HTML-encoded only for remark stages, and a Closed move adds one more line
                // further down.
                string log = $@"
            <div style='font-family: Arial; font-size: 14px;'>
                <div style='font-weight: 500; font-size: 16px;'>{currentUser?.Name} updated the ticket</div>
                <div>
                    <span style='color:#666;'>Status changed from</span> 
                    <span style='font-weight:500;'> {oldBoardName} </span> 
                    <span style='color:#666;'>to</span> 
                    <span style='font-weight:500;'> {boardName}</span>
                </div>
            </div>";

                if (isRemarkStage && !string.IsNullOrWhiteSpace(dto.Remarks))
                {
                    log += $"<div><b>Remarks:</b> {System.Net.WebUtility.HtmlEncode(dto.Remarks)}</div>";
                }

                // Set only by the Escalated, On Hold and Closed auto-reply branches, and set even
                // when the draft check skips sending. It is read only when the target board is
                // Closed, so only the Closed branch changes the logged text.
                bool closedAutoReplySent = false;
                // An auto-reply needs a mailbox message to reply to; deals without LinkedMessageId
                // skip this whole block.
                if (!string.IsNullOrWhiteSpace(deal.LinkedMessageId))
                {
                    // Takes the first template of the target board's pipeline that fires on ticket
                    // moves and has a condition whose StatusValue equals the target board id. A
                    // missing or inactive template sends nothing.
                    var template = await _dbContext.ArTemplates
                        .Include(query => query.ArTemplateConditions)
                        .Where(query => query.PipelineId == currentBoard.PipelineId
                            && query.TriggerPoint == Utils.Enums.TriggerPointEnum.TicketMoving
                            && query.ArTemplateConditions.Any(query => query.StatusValue == currentBoard.Id))
                        .FirstOrDefaultAsync();

                    if (template is not null && template.IsActive)
                    {
                        string body = "";
                        // ActionDelay must be a format TimeSpan.Parse accepts, such as "00:05:00",
                        // which gives 300000 ms. A value it rejects throws, lands in the outer
                        // catch and rolls the move back.
                        var delay = TimeSpan.Parse(template.ActionDelay);
                        var delayMs = (int)delay.TotalMilliseconds;
                        var dealId = deal.Id.ToString();
                        // Kept as a string and parsed back with Guid.Parse inside each Emails
                        // query below.
                        var currentPipelineId = currentBoard.PipelineId.ToString();

                        // These branch tests compare boardName exactly and case-sensitively,
                        // unlike the remarks check. Each branch also needs dto.AutoReply, and a
                        // target board such as Retrieval matches none of them.
                        if (dto.AutoReply && boardName == "In Progress")
                        {
                            // The template body is filled by plain string replacement.
                            // {{created_at}} receives the current time converted to the caller's
                            // timezone and formatted by ToString under the current culture, and a
                            // deal without an organization gets an empty name.
                            body = template.Body;
                            body = body.Replace("{{ticket_id}}", deal.TicketId);
                            body = body.Replace("{{ticket_name}}", deal.Name);
                            body = body.Replace("{{ticket_status}}", currentBoard.Name);
                            body = body.Replace("{{created_at}}", _dateTimeHelper.ConvertToLocalTime(DateTime.UtcNow, tzid).ToString());
                            body = body.Replace("{{organization_name}}", deal.Organization?.Name ?? "");

                            // The first mailbox row registered for the pipeline supplies the
                            // access token that authenticates the Graph client.
                            var queryEmail = await _dbContext.Emails
                                .Where(qurey => qurey.PipelineId == Guid.Parse(currentPipelineId))
                                .FirstOrDefaultAsync();

                            var email = queryEmail;

                            string[] scopes = new[] { "Mail.Read" };
                            var tokenCredential = new Utils.Config.SimpleTokenCredential(email.AccessToken);

                            var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(tokenCredential, scopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                            // Reply-all first creates a draft on the linked message. The draft is
                            // then fetched, given the HTML body, and sent, in that order; sending
                            // before the patch would deliver the draft without the template text.
                            var requestBody = new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody();

                            var draft = await graphClient.Me.Messages[deal.LinkedMessageId]
                                .CreateReplyAll
                                .PostAsync(requestBody);

                            var message = await graphClient.Me.Messages[draft?.Id].GetAsync();

                            // When Graph reports the message is no longer a draft, sending is
                            // skipped and only a warning is logged; the status change still goes
                            // ahead.
                            if (message is not null && message.IsDraft == true)
                            {
                                var patchBody = new Message
                                {
                                    Body = new ItemBody
                                    {
                                        ContentType = BodyType.Html,
                                        Content = body
                                    }
                                };

                                await graphClient.Me.Messages[draft?.Id].PatchAsync(patchBody);

                                // These Graph calls run before the commit, so an exception in a
                                // later step rolls the move back even though the email may already
                                // have gone out.
                                await graphClient.Me.Messages[draft?.Id].Send.PostAsync(); // send
                            }
                            else
                            {
                                _logger.LogWarning("Draft message was already sent after CreateReplyAll - skipping Send.PostAsync to avoid duplicate");
                            }

                            // Free reference — graph client is not needed after this block
                            graphClient = null;
                            message = null;
                        }
                        else if (dto.AutoReply && boardName == "Open")
                        {
                            body = template.Body;
                            body = body.Replace("{{ticket_id}}", deal.TicketId);
                            body = body.Replace("{{ticket_name}}", deal.Name);
                            body = body.Replace("{{ticket_status}}", currentBoard.Name);
                            body = body.Replace("{{created_at}}", _dateTimeHelper.ConvertToLocalTime(DateTime.UtcNow, tzid).ToString());
                            body = body.Replace("{{organization_name}}", deal.Organization?.Name ?? "");


                            var queryEmail = await _dbContext.Emails
                                .Where(qurey => qurey.PipelineId == Guid.Parse(currentPipelineId))
                                .FirstOrDefaultAsync();

                            var email = queryEmail;

                            string[] scopes = new[] { "Mail.Read" };
                            var tokenCredential = new Utils.Config.SimpleTokenCredential(email.AccessToken);

                            var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(tokenCredential, scopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                            var requestBody = new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody();

                            var draft = await graphClient.Me.Messages[deal.LinkedMessageId]
                                .CreateReplyAll
                                .PostAsync(requestBody);

                            var message = await graphClient.Me.Messages[draft?.Id].GetAsync();

                            if (message is not null && message.IsDraft == true)
                            {
                                var patchBody = new Message
                                {
                                    Body = new ItemBody
                                    {
                                        ContentType = BodyType.Html,
                                        Content = body
                                    }
                                };

                                await graphClient.Me.Messages[draft?.Id].PatchAsync(patchBody);

                                await graphClient.Me.Messages[draft?.Id].Send.PostAsync();
                            }
                            else
                            {
                                _logger.LogWarning("Draft message was already sent after CreateReplyAll - skipping Send.PostAsync to avoid duplicate");
                            }

                            graphClient = null;
                            message = null;

                        }
                        else if (dto.AutoReply && boardName == "Escalated")
                        {
                            body = template.Body;
                            body = body.Replace("{{ticket_id}}", deal.TicketId);
                            body = body.Replace("{{ticket_name}}", deal.Name);
                            body = body.Replace("{{ticket_status}}", currentBoard.Name);
                            body = body.Replace("{{created_at}}", _dateTimeHelper.ConvertToLocalTime(DateTime.UtcNow, tzid).ToString());
                            body = body.Replace("{{organization_name}}", deal.Organization?.Name ?? "");

                            var queryEmail = await _dbContext.Emails
                                .Where(qurey => qurey.PipelineId == Guid.Parse(currentPipelineId))
                                .FirstOrDefaultAsync();

                            var email = queryEmail;

                            string[] scopes = new[] { "Mail.Read" };
                            var tokenCredential = new Utils.Config.SimpleTokenCredential(email.AccessToken);

                            var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(tokenCredential, scopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                            var requestBody = new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody();

                            var draft = await graphClient.Me.Messages[deal.LinkedMessageId]
                                .CreateReplyAll
                                .PostAsync(requestBody);

                            var message = await graphClient.Me.Messages[draft?.Id].GetAsync();

                            if (message is not null && message.IsDraft == true)
                            {
                                var patchBody = new Message
                                {
                                    Body = new ItemBody
                                    {
                                        ContentType = BodyType.Html,
                                        Content = body
                                    }
                                };

                                await graphClient.Me.Messages[draft?.Id].PatchAsync(patchBody);

                                await graphClient.Me.Messages[draft?.Id].Send.PostAsync();
                            }
                            else
                            {
                                _logger.LogWarning("Draft message was already sent after CreateReplyAll - skipping Send.PostAsync to avoid duplicate");
                            }

                            graphClient = null;
                            message = null;
                            closedAutoReplySent = true;
                        }
                        else if (dto.AutoReply && boardName == "On Hold")
                        {
                            body = template.Body;
                            body = body.Replace("{{ticket_id}}", deal.TicketId);
                            body = body.Replace("{{ticket_name}}", deal.Name);
                            body = body.Replace("{{ticket_status}}", currentBoard.Name);
                            body = body.Replace("{{created_at}}", _dateTimeHelper.ConvertToLocalTime(DateTime.UtcNow, tzid).ToString());
                            body = body.Replace("{{organization_name}}", deal.Organization?.Name ?? "");

                            var queryEmail = await _dbContext.Emails
                                .Where(qurey => qurey.PipelineId == Guid.Parse(currentPipelineId))
                                .FirstOrDefaultAsync();

                            var email = queryEmail;

                            string[] scopes = new[] { "Mail.Read" };
                            var tokenCredential = new Utils.Config.SimpleTokenCredential(email.AccessToken);

                            var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(tokenCredential, scopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                            var requestBody = new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody();

                            var draft = await graphClient.Me.Messages[deal.LinkedMessageId]
                                .CreateReplyAll
                                .PostAsync(requestBody);

                            var message = await graphClient.Me.Messages[draft?.Id].GetAsync();

                            if (message is not null && message.IsDraft == true)
                            {
                                var patchBody = new Message
                                {
                                    Body = new ItemBody
                                    {
                                        ContentType = BodyType.Html,
                                        Content = body
                                    }
                                };

                                await graphClient.Me.Messages[draft?.Id].PatchAsync(patchBody);

                                await graphClient.Me.Messages[draft?.Id].Send.PostAsync();
                            }
                            else
                            {
                                _logger.LogWarning("Draft message was already sent after CreateReplyAll - skipping Send.PostAsync to avoid duplicate");
                            }

                            graphClient = null;
                            message = null;
                            closedAutoReplySent = true;

                        }
                        else if (dto.AutoReply && boardName == "Closed")
                        {
                            string frontendURL = _config["Frontend:URL"];
                            var pipelineId = deal?.Board?.Pipeline?.Id ?? Guid.Empty;
                            var survey = _dbContext.Surveys
                                .Where(x => x.PipelineId == pipelineId)
                                .FirstOrDefault();

                            string encodedSurveyId = Uri.EscapeDataString(((survey?.Id ?? Guid.Empty).ToString()));

                            // The token is the JSON form of CustomerSurveyTokenVM with TicketId
                            // set to the deal's Guid, encrypted by EncryptionHelper and then
                            // URL-escaped. surveyId is escaped the same way, so both fit in the
                            // query string.
                            string encodedToken = Uri.EscapeDataString(
                                EncryptionHelper.Encrypt(
                                    JsonSerializer.Serialize(new CustomerSurveyTokenVM { TicketId = deal?.Id.ToString() })
                                )
                            );

                            string surveyLink = $"{frontendURL}/sales/surveys/user-survey?surveyId={encodedSurveyId}&token={encodedToken}";

                            body = template.Body;
                            body = body.Replace("{{ticket_id}}", deal.TicketId);
                            body = body.Replace("{{ticket_name}}", deal.Name);
                            body = body.Replace("{{ticket_status}}", currentBoard.Name);
                            body = body.Replace("{{created_at}}", _dateTimeHelper.ConvertToLocalTime(DateTime.UtcNow, tzid).ToString());
                            body = body.Replace("{{organization_name}}", deal.Organization?.Name ?? "");
                            // Besides the five shared placeholders, only Closed bodies replace
                            // {{survey_link}}; in the other branches that text stays in the email
                            // exactly as written in the template.
                            body = body.Replace("{{survey_link}}", surveyLink);


                            var queryEmail = await _dbContext.Emails
                                .Where(qurey => qurey.PipelineId == Guid.Parse(currentPipelineId))
                                .FirstOrDefaultAsync();

                            var email = queryEmail;

                            string[] scopes = new[] { "Mail.Read" };
                            var tokenCredential = new Utils.Config.SimpleTokenCredential(email.AccessToken);

                            var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(tokenCredential, scopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                            var requestBody = new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody();

                            var draft = await graphClient.Me.Messages[deal.LinkedMessageId]
                                .CreateReplyAll
                                .PostAsync(requestBody);

                            var message = await graphClient.Me.Messages[draft?.Id].GetAsync();

                            if (message is not null && message.IsDraft == true)
                            {
                                var patchBody = new Message
                                {
                                    Body = new ItemBody
                                    {
                                        ContentType = BodyType.Html,
                                        Content = body
                                    }
                                };

                                await graphClient.Me.Messages[draft?.Id].PatchAsync(patchBody);

                                await graphClient.Me.Messages[draft?.Id].Send.PostAsync(); // send
                            }
                            else
                            {
                                _logger.LogWarning("Draft message was already sent after CreateReplyAll - skipping Send.PostAsync to avoid duplicate");
                            }

                            // Set after the send attempt, whether or not the draft check allowed
                            // the message to be sent.
                            closedAutoReplySent = true;
                            graphClient = null;
                            message = null;
                        }

                        body = null;
                    }
                }

                // Exact-case comparison. For example, a move to Closed with AutoReply false
                // appends "Closed Auto Reply not Sent".
                if (boardName == "Closed")
                {
                    log += $"<div> {(closedAutoReplySent ? "<b>Closed Auto Reply Sent</b>" : "<b>Closed Auto Reply not Sent</b>")}</div>";
                }

                // Written inside the transaction, so a failure here also undoes the board change.
                await _dealLogRepo.CreatDealLog(userId, deal.Id, log);

                // Everything after this point runs on committed data; an exception from it still
                // reaches the outer catch and its 500 response even though the move is saved.
                await transaction.CommitAsync();
                // Hangfire captures the call with its argument values at scheduling time, so the
                // deal id, template body, pipeline id and delay are fixed now. Scheduling at
                // DateTime.Now makes the job due at once, and dto.Delay is handed to the job
                // itself.
                if (dto.AutoReplyTemplate && dto.TemplateBody != null) // the auto-reply whose body and delay the front end hands on (api/auto-reply template-boards)
                    Hangfire.BackgroundJob.Schedule(() => SendAutoReplyEmailMessage(deal.Id.ToString(), dto.TemplateBody, board.PipelineId.ToString(), dto.Delay), DateTime.Now);

                // The audit entry repeats the same old and new status names as the deal log, under
                // the acting userId.
                await _auditlogRepo.CreateAuditLog(userId, "Update", "Ticket", $"Ticket '{deal.Name}' moved from '{oldBoardName}' to '{boardName}'", null, "Deal", deal.Id);

                res.StatusCode = StatusCodes.Status200OK;
                res.Message = $"Ticket moved to {boardName} successfully!";
                return res;
            }
            catch (Exception ex)
            {
                // Any exception not handled above, including Graph, parsing and save failures,
                // ends here. The inner exception's message is preferred because EF Core wraps
                // provider errors, for example inside DbUpdateException.
                await transaction.RollbackAsync();
                res.StatusCode = StatusCodes.Status500InternalServerError;
                res.Message = ex.InnerException?.Message ?? ex.Message;
                return res;
            }
        }
    }
}
