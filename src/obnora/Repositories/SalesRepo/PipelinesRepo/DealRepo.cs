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
using obnora.Services.EmailServices;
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
        #region HELPER_FUNCTIONS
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

        public async Task<DynamicResponseType<UpdateDealPositionResponse>> UpdateDealPosition(Guid pipelineId, UpdateDealPositionRequestDto updateDealPositionRequestDto)
        {
            try
            {

                await updateDealPositionRequestDto.ValidateAsync();
                if (!updateDealPositionRequestDto.IsValid)
                {
                    return new DynamicResponseType<UpdateDealPositionResponse>
                    {
                        StatusCode = 400,
                        Errors = new ErrorList(updateDealPositionRequestDto.ValidationResult.Errors).ErrorMessages
                    };
                }

                var deal = await _context.Deals.FirstOrDefaultAsync(d => d.Id == updateDealPositionRequestDto.DealId && d.PipelineId == pipelineId);
                if (deal == null) return new DynamicResponseType<UpdateDealPositionResponse>
                {
                    StatusCode = 404,
                    Message = "No deal found!"
                };
                var describeReason = string.Empty;
                if (updateDealPositionRequestDto.ReasonId != null)
                {
                    var boardName = (from board in _context.Boards
                                     join reason in _context.BoardReasons
                                     on board.Id equals reason.BoardId
                                     where reason.Id == updateDealPositionRequestDto.ReasonId
                                     select board.Name).FirstOrDefault();
                    // Check if the reason is completed or not yet added
                    if (boardName == null || boardName.Equals(UtmConstants.Lost) || boardName.Equals(UtmConstants.Won))
                    {
                        var isRemarkExist = await _context.ReasonRemarks.AnyAsync(w => w.DealId == updateDealPositionRequestDto.DealId);
                        if (isRemarkExist)
                        {
                            if (boardName == UtmConstants.Lost)
                            {
                                deal.DealStatus = DealStatus.Lost;
                            }
                            else
                            {
                                deal.DealStatus = DealStatus.Win;
                            }
                            await _context.SaveChangesAsync();
                            SendMetaEventAsync(updateDealPositionRequestDto.DealId, boardName);
                        }
                        else
                        {
                            return new DynamicResponseType<UpdateDealPositionResponse>
                            {
                                StatusCode = 422,
                                Message = "Unable to update position."
                            };
                        };
                    }
                    else
                    {
                        deal.DealStatus = DealStatus.Open;
                    }
                }

                if (updateDealPositionRequestDto.FormerIndex == updateDealPositionRequestDto.CurrentIndex)
                {
                    List<Deal> deals = await _context.Deals.Where(w => w.BoardId == updateDealPositionRequestDto.CurrentBoardId).ToListAsync();
                    for (int i = 0; i < deals.Count; i++)
                    {
                        deals[i].Index = i + 1;
                        _context.Deals.Update(deals[i]);
                    }
                    await _context.SaveChangesAsync();
                    deal.Index = updateDealPositionRequestDto.CurrentIndex;
                    deal.BoardId = updateDealPositionRequestDto.CurrentBoardId;
                    _context.Deals.Update(deal);
                    await _context.SaveChangesAsync();
                }
                else
                {
                    if (updateDealPositionRequestDto.FormerBoardId != updateDealPositionRequestDto.CurrentBoardId)
                    {
                        var prevBoard = await _context.Boards.Where(w => w.Id == updateDealPositionRequestDto.FormerBoardId).Select(s => s.Name).FirstOrDefaultAsync();
                        describeReason = $"moved {Regex.Replace(deal.Name.Replace(someWords, "").Replace(BrTag, ""), "([a-z])([A-Z])", "$1 $2")} ticket from {prevBoard} to ";

                    }
                    var currBoard = await _context.Boards.Where(w => w.Id == updateDealPositionRequestDto.CurrentBoardId).Select(s => s.Name).FirstOrDefaultAsync();
                    describeReason += currBoard +" reason is "+describeReason;

await GenerateTicketAuditLog(updateDealPositionRequestDto.DealId, updateDealPositionRequestDto.CurrentBoardId,BoardSidePanel.DealReason.GetDisplayName(),describeReason,updateDealPositionRequestDto.FormerIndex.ToString(),updateDealPositionRequestDto.CurrentIndex.ToString(),AuditActionItems.PositionChanged.GetDisplayName());
                    // Check if it's adding position or removing position
                    if (updateDealPositionRequestDto.FormerIndex > updateDealPositionRequestDto.CurrentIndex)
                    {
                        var deals = await _context.Deals.Where(w => w.BoardId == updateDealPositionRequestDto.FormerBoardId).ToListAsync();
                        for (int i = 0; i < deals.Count; i++)
                        {
                            deals[i].Index = i + 1;
                            _context.Deals.Update(deals[i]);
                        }
                        await _context.SaveChangesAsync();
                        if (updateDealPositionRequestDto.FormerBoardId != updateDealPositionRequestDto.CurrentBoardId)
                        {
                            var dealInPosition = await _context.Deals
                                                            .Where(w => w.BoardId == updateDealPositionRequestDto.CurrentBoardId
                                                                        && w.Index == updateDealPositionRequestDto.CurrentIndex)
                                                             .FirstOrDefaultAsync();
                            if (dealInPosition != null)
                            {
                                var dealsBelowBoard = await _context.Deals
                                                                .Where(w => w.BoardId == updateDealPositionRequestDto.CurrentBoardId && w.Index > updateDealPositionRequestDto.CurrentIndex)
                                                                .ToListAsync();
                                for (int i = 0; i < dealsBelowBoard.Count; i++)
                                {
                                    dealsBelowBoard[i].Index = dealsBelowBoard[i].Index + 1;
                                    _context.Deals.Update(dealsBelowBoard[i]);
                                }
                                await _context.SaveChangesAsync();
                            }
                        }
                    }
                    else
                    {
                        var deals = await _context.Deals.Where(w => w.BoardId == updateDealPositionRequestDto.CurrentBoardId).ToListAsync();
                        for (int i = 0; i < deals.Count; i++)
                        {
                            deals[i].Index = i + 1;
                            _context.Deals.Update(deals[i]);
                        }
                        await _context.SaveChangesAsync();

                    }
                }

                // Check and update the isClosed attribute
                var store_id = await _emailRepo.GetStoreIdForMarkThemClosed(deal.EmailAccountId, deal.LinkedConversationId);
                Tuple<bool, string> isReply = await _emailRepo.ReplyDraftOrCLosedEmail(deal.LinkedConversationId);
                var dealClosedActivityAny = await _context.DealClosedActivities.AnyAsync(x => x.DealId == deal.Id);
                if (dealClosedActivityAny && store_id.Item2 == null && isReply.Item1 != true)
                {
                    deal.IsClosed = !await _context.DealClosedActivities.AnyAsync(x => x.DealId == deal.Id && x.IsAlive == true);
                    await _context.SaveChangesAsync();
                }
                await HandleWorkFlowMoveBoard(updateDealPositionRequestDto.DealId, updateDealPositionRequestDto.FormerBoardId, updateDealPositionRequestDto.CurrentBoardId);
                return new DynamicResponseType<UpdateDealPositionResponse>
                {
                    Data = new UpdateDealPositionResponse
                    {
                        DealId = updateDealPositionRequestDto.DealId,
                        pipelineId = updateDealPositionRequestDto.FormerBoardId,
                        Index = updateDealPositionRequestDto.CurrentIndex
                    },
                    StatusCode = 200,
                    Message = "Deal updated successfully!"
                };


            }
            catch (Exception ex)
            {
                return new DynamicResponseType<UpdateDealPositionResponse>
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
        public async Task MarkThemClosed(string pipelineId,string emailAccountId,string linkedConversationId,string currentTicketId)
        {
            var emailConfig = await _context.EmailConfigurations
                                  .AsNoTracking()
                                  .Where(e => e.EmailAccountId == Guid.Parse(emailAccountId) && e.IsActive==true)
                                  .FirstOrDefaultAsync();
            if(emailConfig.Connector =="Outlook"){
				  var conversationsId = await _context.Tickets
								.AsNoTracking()
								.Where(t => t.PipelineId == Guid.Parse(pipelineId) &&
											t.EmailAccountId == Guid.Parse(emailAccountId) &&
											t.LinkedConversationId == linkedConversationId)
								.ToListAsync();
				  foreach(var id in conversationsId){							
				var messageId = (await _context.EmailTrackings
									.AsNoTracking()
									.Where(e => e.TicketId == id.Id)
									.OrderByDescending(e => e.CreatedAt)
									.FirstOrDefaultAsync())?.MessageId;
				var graphClient = await _graphoutlookrepo.InitializeAsync(emailAccountId);
				var message = await graphClient.Me.Messages[messageId]
											.GetAsync(requestConfig =>
														requestConfig.QueryParameters.Select = [ "ConversationId" ]);
				string conversationId = message.ConversationId;
				var messages = await graphClient.Me.Messages
							.GetAsync(requestConfig =>
							{
								requestConfig.QueryParameters.Filter = $"conversationId eq '{conversationId}'";
								requestConfig.QueryParameters.Select = new string[] { "id", "subject", "from", "toRecipients", "body", "receivedDateTime", "internetMessageHeaders","bodyPreview", "conversationId", "isDraft"};
								requestConfig.QueryParameters.Top = 250;
								requestConfig.QueryParameters.Orderby = [ "receivedDateTime desc" ];
							});
				await MarkThemCloseByOutlook(messages.Value,currentTicketId,graphClient);
               }
            }
               
            }

        public async Task<DynamicResponseType<DeleteDealResponseType>> DeleteDeal(Guid dealId)
        {
            try
            {

                // Retrieve the Deal along with its related entities
                Deal deal = await _context.Deals.FirstOrDefaultAsync(d => d.Id == dealId);

                ClosedQuote closedQuote = await _context.ClosedQuotes.FirstOrDefaultAsync(cq => cq.DealId == dealId);

                List<Activity> activities = await _context.Activities.Where(a => a.DealId == dealId).ToListAsync();

                List<DealAppointment> dealAppointments = await _context.DealAppointments.Where(da => da.DealId == dealId).ToListAsync();

                if (deal is null)
                {
                    return new DynamicResponseType<DeleteDealResponseType>
                    {
                        StatusCode = 404,
                        Message = "Ticket not found"
                    };
                }


                // Remove the Deal from DealCustomFields and SharedDeals if they exist
                await _context.DealCustomFields
                    .Where(dcf => dcf.DealId == dealId)
                    .ExecuteDeleteAsync();

                await _context.SharedDeals
                   .Where(da => da.DealId == dealId)
                   .ExecuteDeleteAsync();

                if (dealAppointments.Any())
                {
                    _context.DealAppointments.RemoveRange(dealAppointments);
                }
            
                // Remove the Deal
                _context.Deals.Remove(deal);
                // Save changes
                await _context.SaveChangesAsync();

                return new DynamicResponseType<DeleteDealResponseType>
                {
                    StatusCode = 200,
                    Message = "Successfully deleted!",
                    Errors = new List<FluentValidation.Results.ValidationFailure>()
                };



            }
            catch (Exception ex)
            {
                return new DynamicResponseType<DeleteDealResponseType>
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? "An error occurred while deleting data!"
                };
            }
        }
        public async Task<ResponseType> AddDealTag(AddDealTagDto tagDto)
        {
            try
            {
                var isTicketExists = await _context.Deals.Where(d => d.Id == tagDto.DealId).FirstOrDefaultAsync();
                if (isTicketExists is null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "Ticket not found!"
                    };
                }
                var isTagExists = await _context.Tags.Where(t => t.Id == tagDto.TagId).FirstOrDefaultAsync();
                if (isTagExists is null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "Tag not found!"
                    };
                }
                var isDealAlreadyAdded = await _context.DealTags.Where(dt => dt.DealId == tagDto.DealId && dt.TagId == tagDto.TagId).AnyAsync();
                if (isDealAlreadyAdded)
                {
                    return new ResponseType
                    {
                        StatusCode = 409,
                        Message = "Duplicate tags are not allowed!"
                    };
                }
                _context.DealTags.Add(new DealTag { DealId = tagDto.DealId, TagId = tagDto.TagId });
                await _context.SaveChangesAsync();
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Tag successfully added!",
                };
            }
            catch (Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = ex.Message
                };
            }
        }

        public async Task<ResponseType> UpdateDealDisplayFields(List<UpdateDisplayFields> dto)
        {
            var ids = dto.Select(x => x.FieldId).ToList();
            var getList = await _context.DealDisplayFields.Where(x => ids.Contains(x.Id)).ToListAsync();
            if (getList.Any())
            {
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




        public async Task<ResponseType> UpdateDealTakeOwnership(TakeDealOwnershipDto dto)
        {
            try
            {
                // Validate the incoming data
                await dto.ValidateAsync();
                if (!dto.IsValid)
                {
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

        public async Task<ResponseType> CloseDealAsync(CloseDealRequestDto dto)
        {
            try
            {
                await dto.ValidateAsync();

                if (!dto.IsValid)
                {
                    var errors = (List<ValidationFailure>)dto.ValidationResult.Errors;
                    var errorList = new ErrorList(errors);
                    return new ResponseType()
                    {
                        StatusCode = 400,
                        Errors = errorList.ErrorMessages ?? new List<ValidationFailure>(),
                    };
                }

                var deal = await _context.Deals.Where(d => d.Id == dto.DealId).FirstOrDefaultAsync();

                if (deal == null)
                {
                    return new ResponseType()
                    {
                        StatusCode = 404,
                        Message = "Deal not found!"
                    };
                }

                var board = await _context.Boards.Where(d => d.Id == deal.BoardId).FirstOrDefaultAsync();

                var boardReason = await _context.BoardReasons.Where(d => d.BoardId == deal.BoardId).FirstOrDefaultAsync();

                deal.Board.Name = deal.DealStatus == Utils.Enums.Sales.DealStatus.Lost ? UtmConstants.Lost : UtmConstants.Won;
                deal.Reasons.Name = "Closed By Rule";
                _context.ReasonRemarks.Add(new ReasonRemark
                {
                    DealId = dto.DealId,
                    PipelineId = deal.PipelineId,
                    Remarks = "Ticket closed by rule",
                    ReasonId = boardReason.Id,
                    ModifiedAt = DateTime.UtcNow,
                    ModifiedBy = dto.ActionUserId,
                    CreatedAt = DateTime.UtcNow,
                    CreatedBy = dto.ActionUserId

                });
                await _context.SaveChangesAsync();


                // Update the last modified details in Deal Table
                deal.ModifiedBy = dto.ActionUserId;
                deal.ModifiedAt = DateTime.UtcNow;

                var dealReason= board.Name.Equals(UtmConstants.Lost) || board.Name.Equals(UtmConstants.Won)? deal.Reasons.Name:board.Name;
                var reasonAction =  "Closed By Rule";
                if (reasonAction == "Closed By Rule")
                {
                    string strText = "has been successfully closed based on the request!";
                    string actionText = $"Your ticket {dealReason} " + strText;

                    await _logNoteRepo.CreateLogNotes(new LogNotesRequestDto
                    {
                        DealId = deal.Id,
                        LogText = $"{ReasonLogTextIdentifier},{MarkupColours.Blue}{dto.ActionUserId},{actionText}"
                    });
                }

                _context.Deals.Update(deal);

                //Log Insertion
                var changesData2 = new Dictionary<string, string>
                { { "Moved", "From Board "+GetBoardName(deal.BoardId.Value)+"To Bin Board "+ GetBoardName(dto.BoardId) } };
                    await GenerateTicketAuditLog(actionType: AuditActionItems.OwnershipChanged.GetDisplayName(), dealId: deal.Id, note: "", fieldChanges: changesData2);


                await _context.SaveChangesAsync();

                return new ResponseType()
                {
                    StatusCode = 200,
                    Message = "Ticket Closed successfully!",
                    ContentType = "ContactData"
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
            return "";
        }
    }
}
