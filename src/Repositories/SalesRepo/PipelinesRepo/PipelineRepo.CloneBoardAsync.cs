/*
 * Clones a board into the slot right after the original within one database transaction. It first
 * shifts the later boards of the pipeline up by one, then adds the copy. For each selected deal on
 * the source board it creates a new deal with a new ticket id and copies that deal's notes,
 * attachments, teams, users, contacts, activities, tags, logs and reasons. Any exception rolls
 * back the whole transaction, including the index shift.
 */
#region

using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using AutoMapper;
using obnora.DTO;
using obnora.DTO.Sales.PipelineDto;
using obnora.Migrations;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

#endregion

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo
    {

        #region Single Method


        public async Task<ResponseType> CloneBoardAsync(CloneBoardDto dto)
        {
            // The transaction spans every SaveChanges below, so the index shift, the new board and
            // all copied rows are committed together or not at all.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            var response = new ResponseType();

            try
            {
                var parentId = await ParentIdAsync();
                // The board must sit in a pipeline owned by the parent account. Its Deals are
                // included only for the Any check before copying.
                var board = await _context.Boards.Include(b => b.Deals).FirstOrDefaultAsync(x => x.Id == dto.boardId &&
                    _context.Pipelines.Any(p => p.Id == x.PipelineId && p.UserId == parentId));
                if (board == null)
                {
                    await transaction.RollbackAsync();
                    response.StatusCode = 404;
                    response.Message = "board not found.";
                    return response;
                }

                // The clone takes the next index, and every board at or after it moves up by one
                // first. For example, with the source at index 2, the clone gets index 3, and
                // boards at 3 and 4 become 4 and 5, so no two boards share an index.
                var cloneBoardIndex = board.Index + 1;
                var boards = await _context.Boards.Where(b => b.PipelineId == board.PipelineId && b.Index >= cloneBoardIndex).ToListAsync();
                foreach (var b in boards)
                {
                    b.Index += 1;
                }
                await _context.SaveChangesAsync();


                // The name comes from GetBoardCloneName, given the source name and pipeline.
                // Color, type and expected time are copied, but no deal is moved off the source
                // board.
                var boardName = await GetBoardCloneName(board.Name, board.PipelineId);
                var newBoard = new Board
                {
                    Index = cloneBoardIndex,
                    Name = boardName,
                    IsDeleted = false,
                    Color = board.Color,
                    BoardType = board.BoardType,
                    PipelineId = board.PipelineId,
                    ExpectedTime = board.ExpectedTime,

                };
                _context.Boards.Add(newBoard);
                await _context.SaveChangesAsync();

                //cloning selected deals into the new board
                if (dto.dealIds != null && board.Deals.Any())
                {
                    var deals = await _context.Deals.Where(x => x.BoardId == board.Id && dto.dealIds.Contains(x.Id)).ToListAsync();
                    foreach (var deal in deals)
                    {
                        // The deal with the highest TicketId across all deals is read again on
                        // each iteration, after the previous clone was saved. Its TicketId, or
                        // null when no deal exists, is passed to TicketIdCreator.GenerateTicketId.
                        var previousTicket = await _context.Deals
                            .OrderByDescending(query => query.TicketId)
                            .FirstOrDefaultAsync();
                        var previousDeal = previousTicket;
                        // Fields not set in this initializer, such as ProductId, PhoneNumber or
                        // TicketPriority, are not carried over from the source deal.
                        var newDeal = new Deal
                        {
                            Name = deal.Name,
                            BoardId = newBoard.Id,
                            UserId = deal.UserId,
                            Amount = deal.Amount,
                            Description = deal.Description,
                            IsDeleted = false,
                            ClosingDate = deal.ClosingDate,
                            TicketId = TicketIdCreator.GenerateTicketId(previousDeal?.TicketId),
                            TicketCreatedAt = DateTime.UtcNow,
                            Index = deal.Index,
                            DealTypeId = deal.DealTypeId

                        };
                        _context.Deals.Add(newDeal);

                        // The new deal is saved before any child row that points at newDeal.Id is
                        // added.
                        await _context.SaveChangesAsync();
                        //cloning notes by dealId
                        var notes = await _context.Notes.Where(x => x.DealId == deal.Id).ToListAsync();
                        if (notes.Any())
                        {
                            foreach (var note in notes)
                            {
                                // Contact, organization and activity ids are copied as they are.
                                // ActivityId therefore still refers to the source deal's activity,
                                // because activities are copied later with new rows.
                                var newNote = new Note
                                {
                                    UserId = note.UserId,
                                    DealId = newDeal.Id,
                                    ContactId = note.ContactId,
                                    OrganizationId = note.OrganizationId,
                                    ActivityId = note.ActivityId,
                                    Notes = note.Notes
                                };
                                _context.Notes.Add(newNote);
                            }
                            await _context.SaveChangesAsync();
                        }

                        //cloning attachments by dealId
                        var attachments = await _context.Attachments.Where(x => x.DealId == deal.Id).ToListAsync();
                        if (attachments.Any())
                        {
                            foreach (var attachment in attachments)
                            {
                                // Only the row is copied. FilePath is the same as the source, so
                                // both attachments refer to the same stored file.
                                var newAttachment = new Models.Attachment
                                {
                                    UserId = attachment.UserId,
                                    DealId = newDeal.Id,
                                    ContactId = attachment.ContactId,
                                    OrganizationId = attachment.OrganizationId,
                                    ActivityId = attachment.ActivityId,
                                    FileName = attachment.FileName,
                                    FilePath = attachment.FilePath,
                                    FileSize = attachment.FileSize,
                                    Description = attachment.Description,
                                    Extension = attachment.Extension
                                };
                                _context.Attachments.Add(newAttachment);
                            }
                            await _context.SaveChangesAsync();
                        }

                        //cloning dealTeams by dealId
                        var teams = await _context.DealTeams.Where(x => x.DealId == deal.Id).ToListAsync();
                        if (teams.Any())
                        {
                            foreach (var team in teams)
                            {
                                var newDealTeam = new DealTeam
                                {
                                    DealId = newDeal.Id,
                                    TeamId = team.TeamId,
                                };
                                _context.DealTeams.Add(newDealTeam);
                            }
                            await _context.SaveChangesAsync();
                        }

                        //cloning dealUser by dealId
                        var users = await _context.DealUsers.Where(x => x.DealId == deal.Id).ToListAsync();
                        if (users.Any())
                        {
                            foreach (var user in users)
                            {
                                var newDealUser = new DealUser
                                {
                                    DealId = newDeal.Id,
                                    UserId = user.UserId,
                                };
                                _context.DealUsers.Add(newDealUser);
                            }
                            await _context.SaveChangesAsync();
                        }

                        //cloning dealContact by dealId
                        var contacts = await _context.ContactDeals.Where(x => x.DealId == deal.Id).ToListAsync();
                        if (contacts.Any())
                        {
                            foreach (var contact in contacts)
                            {
                                var newDealContact = new ContactDeal
                                {
                                    DealId = newDeal.Id,
                                    ContactId = contact.ContactId,
                                };
                                _context.ContactDeals.Add(newDealContact);
                            }
                            await _context.SaveChangesAsync();
                        }

                        //cloning dealActivity by dealId
                        var activities = await _context.Activities.Where(x => x.DealId == deal.Id).ToListAsync();
                        if (activities.Any())
                        {
                            foreach (var activity in activities)
                            {
                                // IsDeleted is copied as well, so a soft-deleted activity stays
                                // soft-deleted on the clone.
                                var newActivity = new Activity
                                {
                                    DealId = newDeal.Id,
                                    Date = activity.Date,
                                    Name = activity.Name,
                                    Description = activity.Description,
                                    IsDeleted = activity.IsDeleted,
                                    UserId = activity.UserId,
                                    ActivityStatusId = activity.ActivityStatusId,
                                    DueTime = activity.DueTime,
                                    CreatedById = activity.CreatedById
                                };
                                _context.Activities.Add(newActivity);
                            }
                            await _context.SaveChangesAsync();
                        }

                        //cloning dealTags by dealId
                        var tags = await _context.DealTags.Where(x => x.DealId == deal.Id).ToListAsync();
                        if (tags.Any())
                        {
                            foreach (var tag in tags)
                            {
                                var newDealTag = new DealTag
                                {
                                    DealId = newDeal.Id,
                                    TagId = tag.TagId
                                };
                                _context.DealTags.Add(newDealTag);
                            }
                            await _context.SaveChangesAsync();
                        }

                        //cloning dealLog by dealId
                        var logs = await _context.DealLogs.Where(x => x.DealId == deal.Id).ToListAsync();
                        if (logs.Any())
                        {
                            foreach (var log in logs)
                            {
                                // Log text and author are copied, so the clone shows the source
                                // deal's history.
                                var newDealLog = new DealLog
                                {
                                    DealId = newDeal.Id,
                                    Text = log.Text,
                                    UserId = log.UserId
                                };
                                _context.DealLogs.Add(newDealLog);
                            }
                            await _context.SaveChangesAsync();
                        }

                        //cloning dealReason by dealId
                        var reasons = await _context.DealReasons.Where(x => x.DealId == deal.Id).ToListAsync();
                        if (reasons.Any())
                        {
                            foreach (var reason in reasons)
                            {
                                var newDealReason = new DealReason
                                {
                                    DealId = newDeal.Id,
                                    ReasonId = reason.ReasonId
                                };
                                _context.DealReasons.Add(newDealReason);
                            }
                            await _context.SaveChangesAsync();
                        }
                    }
                }

                // Commit is reached only after every deal and its child rows have been saved
                // inside the transaction.
                await transaction.CommitAsync();
                response.StatusCode = 200;
                response.Message = "board cloned successfully.";
                return response;
            }
            catch (Exception ex)
            {
                // Rolling back undoes every save made since the transaction began, including the
                // shifted board indexes.
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }


        #endregion
    }
}
