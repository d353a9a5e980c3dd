/*
 * Moves a deal onto its pipeline's "Closed" board inside one database transaction, writes an HTML
 * log entry for the change and, when asked, sends an auto-reply email through Microsoft Graph. All
 * lookups and checks run before anything changes, so each early exit rolls back with nothing
 * written. The deal update is saved first. The log text is then built, extended with the
 * auto-reply outcome and written through the deal log repository before the commit. An exception
 * outside the mail step rolls everything back and returns 500.
 */
using System.Linq.Expressions;
using System.Net;
using obnora.DTO;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.Models;
using obnora.Utils.Config;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class DealRepo : IDealRepo
{
        /// <summary>
        /// Alias for the injected deal log repository; CloseDeal writes its log entry through this
        /// name.
        /// </summary>
        private IDealLogRepo _dealLogHelper => _dealLogRepo;
    /// <summary>
    /// Returns 404 when no matching deal is found, 400 without remarks, 409 when the pipeline has
    /// no "Closed" board, 200 on success and 500 on any uncaught exception.
    /// </summary>
    public async Task<ResponseType> CloseDeal(CloseDealRequestDto dto)
    {
        await using var tx = await _context.Database.BeginTransactionAsync();
        var response = new ResponseType();

        try
        {
            var userId = _jwt.ExtractUserId();
            // The deal lookup filters by this parent id, while the log entry and the displayed
            // name use the token's own user id.
            var currentUserId = await new ExtractParentId(_context).GetParentIdAsync(userId);
            // Used only to render the {{created_at}} placeholder in the caller's local time.
            var timezone = _jwt.ExtractTimezone();
            // The deal must belong to the parent user and sit on a board of the requested
            // pipeline; Organization is loaded for {{organization_name}}.
            var deal = await _context.Deals
                .Include(d => d.Board)
                    .ThenInclude(b => b.Pipeline)
                .Include(d => d.Organization)
                .FirstOrDefaultAsync(d =>
                    d.Id == dto.DealId &&
                    d.UserId == currentUserId &&
                    d.Board.PipelineId == dto.PipelineId
                );

            if (deal == null)
            {
                await tx.RollbackAsync();
                response.StatusCode = 404;
                response.Message = $"Ticket with Id/Slug '{dto.DealId}' not found!";
                return response;
            }

            // Remarks are checked after the lookup, so an unknown deal reports 404 even when
            // remarks are blank.
            if (string.IsNullOrWhiteSpace(dto.Remarks))
            {
                await tx.RollbackAsync();
                response.StatusCode = 400;
                response.Message = "Remarks are required to close the ticket.";
                return response;
            }

            // The closed stage is found by the exact board name "Closed" within the pipeline.
            var closedBoard = await _context.Boards
                .Where(b => b.PipelineId == dto.PipelineId && b.Name == "Closed")
                .FirstOrDefaultAsync();

            if (closedBoard == null)
            {
                await tx.RollbackAsync();
                response.StatusCode = 409;
                response.Message = "Closed stage is not configured for this pipeline.";
                return response;
            }

            // The old board's name is read before BoardId is overwritten; it falls back to an
            // empty string for the log text.
            Guid oldBoardId = deal.BoardId;
            var oldBoard = await _context.Boards
                .Where(b => b.Id == oldBoardId)
                .Select(b => b.Name)
                .FirstOrDefaultAsync() ?? "";

            deal.MovedAt = DateTime.UtcNow;
            deal.MovedFromId = deal.BoardId;
            deal.BoardId = closedBoard.Id;
            deal.UpdatedAt = DateTime.UtcNow;

            // On a repeated close the first closing time is kept.
            if (deal.TicketClosedAt == null)
                deal.TicketClosedAt = DateTime.UtcNow;

            deal.Remarks = dto.Remarks;

            _context.Deals.Update(deal);
            // The save happens inside the open transaction, so a later failure before the commit
            // undoes it.
            await _context.SaveChangesAsync();

            var user = await _context.Users.FirstOrDefaultAsync(u =>
                u.Id == userId
            );

            // Every interpolated value is HTML-encoded because the comment is stored as markup; a
            // missing user yields an empty name.
            string comment = $@"
            <div style='font-family: Arial; font-size: 14px;'>
                <div style='font-weight: 500; font-size: 16px;'>{WebUtility.HtmlEncode(user?.Name)} closed the ticket</div>
                <div>
                    <span style='color:#666;'>Status changed from</span> 
                    <span style='font-weight:500;'> {WebUtility.HtmlEncode(oldBoard)} </span> 
                    <span style='color:#666;'>to</span> 
                    <span style='font-weight:500;'> {WebUtility.HtmlEncode(closedBoard.Name)}</span>
                </div>
            </div>
            <div><b>Remarks:</b> {WebUtility.HtmlEncode(dto.Remarks)}</div>";

            // This becomes true once an active template is found and is reset only by a mail
            // exception, so it stays true when no mailbox row exists or when sending is skipped.
            var autoReplySent = false;

            // --- Closed Board AR ---
            if (dto.SendAutoReply && !string.IsNullOrWhiteSpace(deal.LinkedMessageId))
            {
                // The template must match the pipeline, the Closed trigger and have a condition
                // whose StatusValue equals the closed board's id.
                var ar = await _context.ArTemplates
                    .Include(query => query.ArTemplateConditions)
                    .Where(query =>
                        query.PipelineId == closedBoard.PipelineId &&
                        (int)query.TriggerPoint == (int)Trigger.Closed &&
                        query.ArTemplateConditions.Any(query => query.StatusValue == closedBoard.Id)
                    )
                    .FirstOrDefaultAsync();

                if (ar is not null && ar.IsActive)
                {
                    autoReplySent = true;
                    string replyBody = ar.Body;
                    // {{created_at}} gets the current time converted to the user's timezone, not
                    // the deal's creation time.
                    replyBody = replyBody
                        .Replace("{{ticket_id}}", WebUtility.HtmlEncode(deal.TicketId))
                        .Replace("{{ticket_name}}", WebUtility.HtmlEncode(deal.Name))
                        .Replace("{{ticket_status}}", WebUtility.HtmlEncode(closedBoard.Name))
                        .Replace("{{created_at}}", _timezoneHelper.ConvertToLocalTime(DateTime.UtcNow, timezone).ToString())
                        .Replace("{{organization_name}}", WebUtility.HtmlEncode(deal?.Organization?.Name ?? ""));

                    var currentPipelineId = closedBoard.PipelineId.ToString();
                    // The first Email row for the pipeline supplies the Graph access token.
                    var currentEmail = await _context.Emails
                        .Where(qurey => qurey.PipelineId == Guid.Parse(currentPipelineId))
                        .FirstOrDefaultAsync();

                    if (currentEmail != null)
                    {
                        string[] scopes = new[] { "Mail.Read" };
                        var tokenCredential = new SimpleTokenCredential(currentEmail.AccessToken);
                        var client = new Microsoft.Graph.GraphServiceClient(
                            obnora.Utils.Config.Settings.GraphAuthentication(tokenCredential, scopes),
                            obnora.Utils.Config.Settings.GraphBaseUrl
                        );
                        // The body is left empty here because the reply text is applied later by
                        // the patch.
                        var createReplyAllRequestBody = new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody
                        {
                        };

                        try
                        {
                        // The steps are: create a reply-all draft, fetch it, patch in the HTML
                        // body, then send.
                        var replyDraftMessage = await client.Me.Messages[deal.LinkedMessageId].CreateReplyAll.PostAsync(createReplyAllRequestBody);
                        var draft = await client.Me.Messages[replyDraftMessage?.Id].GetAsync();
                        // If the fetched message is no longer a draft, sending is skipped and only
                        // a warning is logged.
                        if (draft is not null && draft.IsDraft == true)
                        {
                            var sendRequestBody = new Microsoft.Graph.Models.Message
                            {
                                Body = new Microsoft.Graph.Models.ItemBody
                                {
                                    ContentType = Microsoft.Graph.Models.BodyType.Html,
                                    Content = replyBody
                                }
                            };
                            await client.Me.Messages[replyDraftMessage?.Id].PatchAsync(sendRequestBody);
                            await client.Me.Messages[replyDraftMessage?.Id].Send.PostAsync();
                        }
                        else
                        {
                            _logger.LogWarning("Draft message was already sent after CreateReplyAll - skipping Send.PostAsync to avoid duplicate");
                        }
                        }
                        catch (Exception mailEx)
                        {
                            // Mail failures are logged and swallowed so the ticket still closes;
                            // only the outcome flag changes.
                            autoReplySent = false;
                            _logger.LogWarning(mailEx, "Closed auto reply could not be sent");
                        }
                    }
                }
            }

            // The outcome line is appended last so it reflects any reset from the mail catch
            // block.
            comment += $"<div> {(autoReplySent ? "<b>Closed Auto Reply Sent</b>" : "<b>Closed Auto Reply not Sent:</b>")}</div>";

            await _dealLogHelper.CreatDealLog(userId, deal.Id, comment);

            // The commit happens only after the log entry is written.
            await tx.CommitAsync();
            response.StatusCode = 200;
            response.Message = "Ticket closed successfully.";
            return response;
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync();
            response.StatusCode = 500;
            // The inner exception's message is preferred, such as a database error wrapped by
            // Entity Framework.
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }
}
