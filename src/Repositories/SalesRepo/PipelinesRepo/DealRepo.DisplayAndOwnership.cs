/*
 * Manages a deal's ownership and display settings on top of the shared database context: it
 * attaches teams and users to a deal, overwrites display-field visibility and order, and replaces
 * a deal's owners with a single user. A scheduled job closes a ticket that is still on the board
 * named Closed when the job runs, and writes a deal log entry. Each public method saves its own
 * changes and returns a ResponseType, or nothing for the job, instead of sharing a transaction. A
 * private helper builds the HTML log text for each way ownership can be taken.
 */
using obnora.Utils.Validations;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Global.ListDto;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.DTO.Sales.PipelineDto.DealTag;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using FluentValidation.Results;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Services;
using Google.Cloud.Storage.V1;
using MailKit.Net.Smtp;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using MimeKit;
using MimeKit.Text;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using System.Net.Mail;
using System.Net.Mime;
using System.Text.RegularExpressions;
using System.Web;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        /// <summary>
        /// Another name for the injected JWT helper, used to read the caller's user id from the
        /// token.
        /// </summary>
        private obnora.Utils.TokenClaims.IJwtToken _userToken => _jwt;
        #region HELPER_FUNCTIONS
        /// <summary>
        /// Adds one DealTeam row per team id and one DealUser row per user id, with no check for
        /// rows that already exist. Each non-empty list gets its own save, and an empty list skips
        /// its save. A null list throws from Any().
        /// </summary>
        private async Task UpdateDealTeamsAndUsers(Guid dealId, IList<Guid> teamIds, IList<Guid> userIds)
        {
            if (teamIds.Any())
            {
                foreach (var teamId in teamIds)
                {
                    var dealTeam = new DealTeam
                    {
                        DealId = dealId,
                        TeamId = teamId
                    };
                    _context.DealTeams.Add(dealTeam);
                }
                await _context.SaveChangesAsync();
            }
            if (userIds.Any())
            {
                foreach (var teamUserId in userIds)
                {
                    var dealTeamUser = new DealUser
                    {
                        DealId = dealId,
                        UserId = teamUserId
                    };
                    _context.DealUsers.Add(dealTeamUser);
                }
                await _context.SaveChangesAsync();
            }
        }
        #endregion

        // The Hangfire job scheduled when a ticket linked to a mail conversation lands on the Closed board: when it runs and the
        // ticket is still there, the ticket is closed for good (its close time set, its new-message flag cleared) and the log says so.
        // The other product's version read the conversation from its own e-mail tracking tables, which this product does not have.
        public async Task MarkThemClosed(string pipelineId,string emailAccountId,string linkedConversationId,string currentTicketId)
        {
            // Soft-deleted deals are ignored. Board is included because the closed check below
            // reads its name.
            var deal = await _context.Deals.Include(d => d.Board).FirstOrDefaultAsync(d => d.Id == Guid.Parse(currentTicketId) && !d.IsDeleted);
            // The check is an exact, case-sensitive match, so a ticket moved off the Closed board
            // before the job runs is left as it is.
            if (deal == null || deal.Board.Name != "Closed") return;
            // Sets the close time only if none is set, so an earlier close time is kept when the
            // job runs again.
            deal.TicketClosedAt ??= DateTime.UtcNow;
            deal.HasNewMessage = false;
            await _context.SaveChangesAsync();
            await _dealLogRepo.CreatDealLog(deal.UserId, deal.Id, "<div>The ticket was closed by the scheduled close.</div>");
        }


        /// <summary>
        /// Overwrites IsDisplayed and Index on each stored field whose id appears in the request.
        /// Ids with no stored field are skipped without notice, and the reply is 200 even when
        /// nothing matched.
        /// </summary>
        public async Task<ResponseType> UpdateDealDisplayFields(List<UpdateDisplayFields> dto)
        {
            var ids = dto.Select(x => x.FieldId).ToList();
            var getList = await _context.DealDisplayFields.Where(x => ids.Contains(x.Id)).ToListAsync();
            if (getList.Any())
            {
                // Two request items with the same FieldId make ToDictionary throw. That only
                // happens when at least one id matched, and the exception is not caught here.
                var dictionary = dto.ToDictionary(x => x.FieldId);
                foreach (var field in getList)
                {
                    if (dictionary.TryGetValue(field.Id, out var fieldData))
                    {
                        field.IsDisplayed = fieldData.IsDisplayed;
                        field.Index = fieldData.Index;
                        _context.DealDisplayFields.Update(field);
                    }
                }
                await _context.SaveChangesAsync();
            }

            return new ResponseType
            {
                StatusCode = 200,
                Message = "Fields updated successfully."
            };
        }




        /// <summary>
        /// Makes dto.UserId the only owner of the deal: it removes every DealUser and DealTeam row
        /// for the deal, then adds one DealUser row. Validation failures return 400 with the
        /// validator's messages. Any exception returns 500 with the inner message if there is one.
        /// </summary>
        public async Task<ResponseType> UpdateDealTakeOwnership(TakeDealOwnershipDto dto)
        {
            try
            {
                // Validate the incoming data
                await dto.ValidateAsync();
                if (!dto.IsValid)
                {
                    // FluentValidation keeps its errors in a List<ValidationFailure>, so this cast
                    // holds for validators of that library.
                    var err = (List<ValidationFailure>)dto.ValidationResult.Errors;
                    var errors = new ErrorList(err);
                    return new ResponseType()
                    {
                        StatusCode = 400,
                        Errors = errors.ErrorMessages ?? new List<ValidationFailure>(),
                    };
                }

                var userId = _userToken.ExtractUserId();


                // Check if the old record is present and delete it
                var oldDealUsers = await _context.DealUsers
                    .Where(x => x.DealId == dto.DealId)
                    .ToListAsync();

                var oldDealTeam = await _context.DealTeams
                    .Where(x => x.DealId == dto.DealId)
                    .ToListAsync();

                _context.DealUsers.RemoveRange(oldDealUsers);
                _context.DealTeams.RemoveRange(oldDealTeam);
                // The removal is saved on its own before the new owner row is added, so the
                // replacement takes two separate saves.
                await _context.SaveChangesAsync();

                // Create a new user record
                var dealUser = new DealUser
                {
                    DealId = dto.DealId,
                    UserId = dto.UserId
                };
                _context.DealUsers.Add(dealUser);
                await _context.SaveChangesAsync();

                return new ResponseType()
                {
                    StatusCode = 200,
                    Message = "Ticket ownership updated successfully!"
                };
            }
            catch (Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }




        /// <summary>
        /// Runs three synchronous lookups (user, old board, new board) before the switch, whatever
        /// the case. A missing row yields an empty name instead of an error. For example,
        /// MovedToAnotherBoard from a board named "New" to one named "Open" reads "... moved ticket
        /// from New to Open  and took ownership".
        /// </summary>
        private string GetLogTextForTakeDealOwnership(TakeDealOwnershipDto dto)
        {
            var user = _context.Users.FirstOrDefault(u => u.Id == dto.UserId);
            var oldBoard = _context.Boards.FirstOrDefault(b => b.Id == dto.MovedFromBoardId);
            var newBoard = _context.Boards.FirstOrDefault(b => b.Id == dto.MovedToBoardId);

            switch (dto.OwnershipTakenAt)
            {
                case OwnershipTakenAt.AddingAttachment:
                    return @$"<div>" +
                        $"  <div>{user?.Name ?? ""} added an attachment and took ownership</div>" +
                        $"</div>";
                case OwnershipTakenAt.AddingActivity:
                    return @$"<div>" +
                         $"  <div>{user?.Name ?? ""} added an activity and took ownership</div>" +
                         $"</div>";
                case OwnershipTakenAt.AddingNote:
                    return @$"<div>" +
                        $"  <div>{user?.Name ?? ""} added a note and took ownership</div>" +
                        $"</div>";
                case OwnershipTakenAt.ReplyingToThread:
                    return @$"<div>" +
                        $"  <div>{user?.Name ?? ""} sent an email reply and took ownership</div>" +
                        $"</div>";
                case OwnershipTakenAt.MovedToAnotherBoard:
                    return @$"<div>" +
                        $"  <div>{user?.Name ?? ""} moved ticket from {oldBoard?.Name ?? ""} to {newBoard?.Name ?? ""}  and took ownership</div>" +
                        $"</div>";
            }
            // An OwnershipTakenAt value with no case above gives an empty log text.
            return "";
        }
    }
}
