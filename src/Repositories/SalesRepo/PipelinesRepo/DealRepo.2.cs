using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Repositories.AuthRepo;
using obnora.Services;
using obnora.Utils.Extensions;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using AutoMapper;
using Newtonsoft.Json;
using Microsoft.IdentityModel.Tokens;
using obnora.Utils.Helper;
using obnora.Utils.Enums;
using static obnora.Utils.Enums.RoleEnums;
using static obnora.Utils.Enums.Pipelines;
using obnora.DTO.Auth ;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using Microsoft.AspNetCore.SignalR;
using Hangfire;
using System.Security.Claims;
using obnora.Repositories.SalesRepo.ActivitiesRepo;
using obnora.DTO.Sales.PipelineDto.DealDto;
using obnora.Utils;
using HtmlAgilityPack;
using Azure;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        // ==================== DELETE TICKET ==================== //
        public async Task<DynamicResponseType<DeleteDealResponseType>> DeleteDealAsync(Guid dealId)
        {
            var response = new DynamicResponseType<DeleteDealResponseType>();

            using var transaction = await _ticketingSystemDbContext.Database.BeginTransactionAsync();

            try
            {
                var userId = _userClaimService.ExtractUserId();
                var extractParentId = new ExtractParentId(_ticketingSystemDbContext);
                var parentId = await extractParentId.GetParentIdAsync(userId);

                var ticket = await _ticketingSystemDbContext.Deals
                               .Include(c => c.Notes)
                               .Include(d => d.Attachments)
                               .Include(d => d.DealTeams)
                               .Include(d => d.DealUsers)
                               .Include(d => d.ContactDeals)
                               .Include(d => d.Activities)
                               .Include(d => d.DealCustomFields)
                               .Include(d => d.DealTags)
                               .Include(d => d.DealLogs)
                               .Include(d => d.EmailMessages)
                               .AsSingleQuery()
                               .FirstOrDefaultAsync(deal => deal.Id == dealId && deal.UserId == parentId);

                if (ticket == null)
                {
                    response.StatusCode = 404;
                    response.Message = $"Ticket with ID '{dealId}' not found!";
                    return response;
                }

                // Remove related entities
                if (ticket.Notes.Any()) _ticketingSystemDbContext.Notes.RemoveRange(ticket.Notes);
                if (ticket.Attachments.Any()) _ticketingSystemDbContext.Attachments.RemoveRange(ticket.Attachments);
                if (ticket.DealTeams.Any()) _ticketingSystemDbContext.DealTeams.RemoveRange(ticket.DealTeams);
                if (ticket.DealUsers.Any()) _ticketingSystemDbContext.DealUsers.RemoveRange(ticket.DealUsers);
                if (ticket.ContactDeals.Any()) _ticketingSystemDbContext.ContactDeals.RemoveRange(ticket.ContactDeals);
                if (ticket.Activities.Any())
                {
                    var activityIds = ticket.Activities.Select(a => a.Id).ToList();
                    _ticketingSystemDbContext.Activities.RemoveRange(ticket.Activities);
                }
                if (ticket.DealCustomFields.Any()) _ticketingSystemDbContext.DealCustomFields.RemoveRange(ticket.DealCustomFields);
                if (ticket.DealTags.Any()) _ticketingSystemDbContext.DealTags.RemoveRange(ticket.DealTags);
                if (ticket.DealLogs.Any()) _ticketingSystemDbContext.DealLogs.RemoveRange(ticket.DealLogs);
                if (ticket.EmailMessages.Any()) _ticketingSystemDbContext.EmailMessages.RemoveRange(ticket.EmailMessages);

                var ticketName = ticket.Name;

                // Finally remove the ticket itself
                _ticketingSystemDbContext.Deals.Remove(ticket);

                await _ticketingSystemDbContext.SaveChangesAsync();
                await transaction.CommitAsync();

                // Log the deletion
                await _auditLogService.CreateAuditLog(userId, "Delete", "Ticket", $"Deleted ticket: {ticketName}", null, "Deal", dealId);

                response.StatusCode = 200;
                response.Message = "Ticket deleted successfully!";
            }
            catch (Exception err)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = err.InnerException?.Message ?? err.Message;
            }

            return response;
        }


        // ==================== LIST BY PIPELINE BOARD ==================== //
        public async Task<DynamicResponseType<PaginatedResult<PipelineBoardDeals>>> ListDealByPipelineBoardIdPaginatedFilterAsync(PaginationFilter filter, Guid boardId, Guid pipelineId, WorkModes workMode = WorkModes.Assigned, DealFilterBy? filterBy = null, string? activityType = null, TicketPriorityStatusEnum ticketPriority = TicketPriorityStatusEnum.All, PipelineDealFilterBy pipelineDealFilterBy = PipelineDealFilterBy.All, bool? showAllClosed = null, string? searchQuery = null, PipelineDealSearchFilterBy pipelineDealSearchFilterBy = PipelineDealSearchFilterBy.All)
        {
            var response = new DynamicResponseType<PaginatedResult<PipelineBoardDeals>>();

            var userId = _userClaimService.ExtractUserId();

            var extractParentId = new ExtractParentId(_ticketingSystemDbContext);
            Guid parentId = await extractParentId.GetParentIdAsync(userId);

            var visibility = await _roleService.GetUserVisibilityLevel(userId, RolePermissionKey.Sales_Dealspipeline);
            var subUsers = await _roleService.GetSubordinateHierarchy(userId);

            IQueryable<Deal> query;

            // ⭐ SMART CONDITIONAL LOADING:
            // - Waiting-for filter active? → Load RelatedPerson (for email check)
            // - Pipeline cards (always shown)? → Load EmailMessages (for waiting-for card display)
            // - Otherwise? → Skip both
            bool needsRelatedPersonForFiltering = filterBy == DealFilterBy.waitingfor;
            bool needsEmailMessagesForDisplay = true; // Always true for pipelines (cards display waiting-for info)

            if (needsRelatedPersonForFiltering)
            {
                query = _ticketingSystemDbContext.Deals
                    .Include(d => d.RelatedPerson)  // Needed to check if ContactEmail exists
                    .AsNoTracking()
                    .AsQueryable();
            }
            else if (needsEmailMessagesForDisplay)
            {
                query = _ticketingSystemDbContext.Deals
                    .Include(d => d.EmailMessages)  // Needed for pipeline cards to display waiting-for
                    .AsNoTracking()
                    .AsQueryable();
            }
            else
            {
                query = _ticketingSystemDbContext.Deals
                    .AsNoTracking()  // Faster - no change tracking overhead
                    .AsQueryable();
            }

            var board = await _ticketingSystemDbContext.Boards
                .Include(b=> b.BoardTags)
                .Where(p => p.Id == boardId)
                .FirstOrDefaultAsync();

            if (board == null)
            {
                response.StatusCode = 200;
                response.Message = "Operation successful. Filters applied.";
                response.ResponseData = new PaginatedResult<PipelineBoardDeals> { TotalCount = 0, Data = new List<PipelineBoardDeals>() };
                return response;
            }

            // Initial filter
            var filteredResults = query.Where(t => t.UserId == parentId && t.PipelineId == pipelineId && t.BoardId == boardId);

            // VISIBILITY FILTERING - Apply before pagination
            // IMPORTANT: Any filterBy (waitingfor, sent/not-sent, replied/replied-to-non) explicitly
            // requests a subset of ALL deals. Role visibility must NOT shrink those results.
            bool isExplicitFilterBy = filterBy.HasValue && filterBy != DealFilterBy.None;
            if (isExplicitFilterBy)
            {
                // Explicit filter chosen — return ALL matching deals regardless of role visibility
            }
            else switch (visibility)
            {
                case VisibilityLevel.SelfOnly:
                    {
                        // Self: Only show deals owned by user or(where user is a team member)
                        // OPTIMIZED APPROACH:
                        // 1. Get deal team (assuming max 5 members)
                        // 2. Filter deals where UserId matches or is in any of the 5 non-null TeamMemberId columns
                        // 3. Filter out deals that are not explicitly assigned to them
                        // 3. This is a single SQL query with OR conditions (index-friendly)

                        filteredResults = filteredResults.Where(t =>
                            t.UserId == userId ||
                            t.TeamMemberId == userId ||
                            t.TeamMemberId2 == userId ||
                            t.TeamMemberId3 == userId ||
                            t.TeamMemberId4 == userId ||
                            t.TeamMemberId5 == userId
                        );

                        filteredResults = filteredResults.Where(t =>
                            t.TeamMemberId == userId ||
                            t.TeamMemberId2 == userId ||
                            t.TeamMemberId3 == userId ||
                            t.TeamMemberId4 == userId ||
                            t.TeamMemberId5 == userId
                        );

                        workMode = WorkModes.Assigned;
                        break;
                    }
                case VisibilityLevel.Personal:
                    {
                        // Users can see deals that belonds to their sub users
                        var subUserIds = subUsers.SubUsers.Select(s => s.UserId).ToList();
                        subUserIds.Add(subUsers.UserProfile.UserId);
                        var emails = new List<string> { subUsers.UserProfile.Email };
                        emails.AddRange(subUserIds.Select(s => _ticketingSystemDbContext.Users.FirstOrDefault(f => f.UserId == s).Email));

                        filteredResults = filteredResults.Where(t =>
                            subUserIds.Contains(t.TeamMemberId) ||
                            subUserIds.Contains(t.TeamMemberId2) ||
                            subUserIds.Contains(t.TeamMemberId3) ||
                            subUserIds.Contains(t.TeamMemberId4) ||
                            subUserIds.Contains(t.TeamMemberId5) ||
                            emails.Contains(t.ReceiverEmail)
                        );

                        filteredResults = filteredResults.Where(t =>
                            subUserIds.Contains(t.TeamMemberId) ||
                            subUserIds.Contains(t.TeamMemberId2) ||
                            subUserIds.Contains(t.TeamMemberId3) ||
                            subUserIds.Contains(t.TeamMemberId4) ||
                            subUserIds.Contains(t.TeamMemberId5) ||
                            emails.Contains(t.ReceiverEmail)
                        );

                        workMode = WorkModes.All;
                        break;
                    }

                case VisibilityLevel.Business:
                    workMode = WorkModes.All;
                    break;

                case VisibilityLevel.All:
                    // Company: Show all deals for parent account
                    workMode = WorkModes.All;
                    break;
            }

            var sievingResult = filteredResults.SieveQuery(filter);
            var filteredResultModel = new DealPipelineFilteredResult(sievingResult);

            // PIPELINE DEAL FILTERING - Filter by pipeline deal status (All/Closed vs Not-Closed)
            if (pipelineDealFilterBy != PipelineDealFilterBy.None && pipelineDealFilterBy != PipelineDealFilterBy.All)
            {
                switch (pipelineDealFilterBy)
                {
                    case PipelineDealFilterBy.Closed:
                        // Keep only deals that have been closed (status = "Closed")
                        filteredResults = filteredResults.Where(t => t.Status == DealCloseStatus.Closed.ToString());
                        break;

                    case PipelineDealFilterBy.NotClosed:
                        // Keep only deals that are not closed (status != "Closed" or null)
                        filteredResults = filteredResults.Where(t => t.Status == null || t.Status != DealCloseStatus.Closed.ToString());
                        break;
                }
            }

            // SEARCH FILTERING - Filter by customer name or email address
            if (thereIsValue(searchQuery))
            {
                searchQuery = decodeUri(searchQuery).ToLowerInvariant();
                
                switch (pipelineDealSearchFilterBy)
                {
                   
                    case PipelineDealSearchFilterBy.EmailAddress:
                        // Search only in receiver email address
                        filteredResults = filteredResults.Where(t =>
                            !string.IsNullOrEmpty(t.ReceiverEmail) &&
                            t.ReceiverEmail.ToLowerInvariant().Contains(searchQuery));
                        break;
                        
                    case PipelineDealSearchFilterBy.Customer:
                    default:
                        // Search in receiver full name, first name, last name, and email (default behavior)
                        filteredResults = filteredResults.Where(t =>
                            (!string.IsNullOrEmpty(t.ReceiverFullName) &&
                             t.ReceiverFullName.ToLowerInvariant().Contains(searchQuery)) ||
                            (!string.IsNullOrEmpty(t.ReceiverFirstName) &&
                             t.ReceiverFirstName.ToLowerInvariant().Contains(searchQuery)) ||
                            (!string.IsNullOrEmpty(t.ReceiverLastName) &&
                             t.ReceiverLastName.ToLowerInvariant().Contains(searchQuery)) ||
                            (!string.IsNullOrEmpty(t.ReceiverEmail) &&
                             t.ReceiverEmail.ToLowerInvariant().Contains(searchQuery)));
                        break;
                }
            }


            if (workMode != WorkModes.None)
            {
                switch (workMode)
                {
                    case WorkModes.Assigned:
                        filteredResults = filteredResults.Where(t => t.UserId == parentId);  // The deal owner (only parent user)
                        break;
                    case WorkModes.FollowedPeople:

                        var followedPeople = await _ticketingSystemDbContext.FollowedPeople
                       .Where(f => f.UserId == userId)
                       .Select(f => f.Email)
                       .ToListAsync();

                        followedPeople.Add(_userClaimService.ExtractUserEmail()); // include self

                        if (thereIsValue(followedPeople))
                        {
                            string[] peopleEmails = followedPeople.ToArray();
                            filteredResults = filteredResults.Where(t => peopleEmails.Contains(t.ReceiverEmail));
                        }
                        else
                        {
                            // No followed people found, return empty result or adjust logic as needed
                            filteredResults = filteredResults.Where(t => t.Id == Guid.Empty);
                        }
                        break;
                    case WorkModes.All:
                        // No user-based filter
                        break;
                }
            }

            if (filterBy != null)
            {
                switch (filterBy)
                {
                    case DealFilterBy.waitingfor:
                        var subquery = _ticketingSystemDbContext.Activities
                            .Where(a => a.CreatedByAutomation == true && a.Type == activityType && a.DealId != null)
                            .Select(a => a.DealId)
                            .Distinct();

                        var ids = await subquery.ToListAsync();

                        filteredResults = filteredResults.Where(t =>
                            t.DealMode == DealMode.Email && 
                            ids.Contains(t.Id) && t.ReceiverEmail != null && 
                            t.RelatedPerson != null && 
                            t.RelatedPerson.Email != null);
                        break;
                    case DealFilterBy.NotRepliedByMe:
                        filteredResults = filteredResults.Where(t => (t.UserId == parentId || t.TeamMemberId == parentId) && t.DealMode == DealMode.Email);
                        filteredResults = filteredResults.Where(t => t.DealMode == DealMode.Email && t.HasSent == false);

                        break;
                    case DealFilterBy.RepliedZtoUserNonReply:
                        filteredResults = filteredResults.Where(t => t.DealMode == DealMode.Email && t.HasSent == true);
                        break;
                    default:
                        // No specific filter
                        break;
                }
            }

            // ========================================
            // LIGHTWEIGHT QUERY - For pagination
            // ========================================
            var lightweightQuery = filteredResults .Select(t => new
            {
                // Deal essentials for card display
                t.Id,
                t.Name,
                t.DueDate,  // Gross commission due date
                t.ClosureDate,  // Date the deal was actually closed
                t.DealWeight,
                t.DealMode,
                t.DealModeType,
                t.PipelineStageId,
                t.CreatedAt,
                t.UpdatedAt,
                t.ReceiverFullName,
                t.ReceiverEmail,
                t.UserId,  // The deal owner (only parent user)
                t.UnassignedBrand,
                t.GrossCommissionAmount,
                
                // Team members (only first 5 non-null to save bandwidth)
                t.TeamMemberId,
                t.TeamMemberId2,
                t.TeamMemberId3,
                t.TeamMemberId4,
                t.TeamMemberId5,

                // Status fields for pipeline toggle
                t.Status,
                t.StatusType,
                
                // ⭐ RelatedPerson: For waiting-for reply filter
                t.RelatedPersonId,
                RelatedPerson = t.RelatedPerson != null ? new
                {
                    t.RelatedPerson.Id,
                    t.RelatedPerson.Email
                } : null,
                
                // ⭐ EmailMessages: For pipeline card display (waiting-for info)
                EmailMessages = needsEmailMessagesForDisplay
                    ? t.EmailMessages.Select(e => new
                    {
                        e.Id,
                        e.To,
                        e.From,
                        e.IsSent,
                        e.DealId
                    }).ToList()
                    : null
            });

            // ========================================
            // PAGINATE LIGHTWEIGHT DATA
            // ========================================
            var paginatedCardData = await lightweightQuery.ToPaginatedListAsync(filter);

            // Get all deal IDs from current page
            var dealIds = paginatedCardData.Data.Select(t => t.Id).ToList();

            // ========================================
            // ⭐ SMART CONDITIONAL LOAD FULL ACTIVITIES
            // Load all activities for each deal to show type breakdown by stage
            // ========================================
            Dictionary<Guid, List<Activity>> activitiesDictionary = new();

            // Always load all activities (used for ActivityTypeCounts and deal details)
            var allActivities = await _ticketingSystemDbContext.Activities
                .Where(a => a.DealId != null && dealIds.Contains(a.DealId.Value))
                .OrderByDescending(a => a.DueDate ?? a.DoneDate ?? a.CreatedDate ?? DateTime.MinValue)
                .ToListAsync();

            // Group all activities by DealId for dictionary lookup
            activitiesDictionary = allActivities
                .Where(a => a.DealId != null)
                .GroupBy(a => a.DealId.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Load all non-deleted tags for deals on this page (collaboration + external)
            var dealTagsForPage = await _ticketingSystemDbContext.DealTags
                .Where(dt => dealIds.Contains(dt.DealId))
                .Where(dt =>
                    // Collaboration tags (non-deleted)
                    ((dt.Tag != null && !dt.Tag.IsDeleted) ||
                    // External tags (non-deleted) - check if tag name doesn't exist in Tags table
                    (dt.TagName != null && (dt.Tag == null || dt.Tag.IsDeleted))))
                .Select(dt => new { dt.DealId, dt.TagName })
                .Distinct()
                .ToListAsync();

            var paginatedResult = new PaginatedResult<PipelineBoardDeals>
            {
                CurrentPage = paginatedCardData.CurrentPage,
                PageSize = paginatedCardData.PageSize,
                TotalCount = paginatedCardData.TotalCount,
                TotalPages = paginatedCardData.TotalPages,
                NextPage = paginatedCardData.NextPage,
                PreviousPage = paginatedCardData.PreviousPage,
                
                // MINIMAL deal data for pipeline cards
                Data = paginatedCardData.Data.Select(t => new PipelineBoardDeals
                {
                    // Only send card-essential fields
                    Id = t.Id,
                    Name = t.Name,
                    DueDate = t.DueDate?.ToString("yyyy-MM-dd HH:mm"),  // Gross commission due date
                    ClosureDate = t.ClosureDate,  // Date the deal was actually closed
                    DealWeight = t.DealWeight,
                    DealMode = t.DealMode,
                    DealModeType = t.DealModeType,
                    PipelineStageId = t.PipelineStageId,
                    CreatedAt = t.CreatedAt,
                    ReceiverFullName = t.ReceiverFullName,
                    ReceiverEmail = t.ReceiverEmail,
                    UserId = t.UserId,  // The deal owner (only parent user)
                    UnassignedBrand = t.UnassignedBrand,
                    ActivityTypeCounts = allActivities
                        .Where(a => a.DealId == t.Id)
                        .GroupBy(a => a.Type switch
                        {
                            "Call" => "calls",
                            "Email" => "mails",
                            "Meeting" => "meetings", 
                            "Sms" => "sms",
                            "WhatsApp" => "whatsapp",
                            _ => "others"
                        })
                        .ToDictionary(g => g.Key, g => g.Count()),
                    TotalActivityCount = allActivities.Count(a => a.DealId == t.Id),
                    PendingActivityCount = allActivities.Count(a => a.DealId == t.Id && (a.Status == "Not Started" || a.Type == "Call")),
                    CallActivityCount = allActivities.Count(a => a.DealId == t.Id && a.Type == "Call"),
                    EmailActivityCount = allActivities.Count(a => a.DealId == t.Id && a.Type == "Email"),
                    GrossCommissionAmount = t.GrossCommissionAmount,
                                  
                    // Team member IDs (only 5 non-null values)
                    TeamMemberId = t.TeamMemberId,
                    TeamMemberId2 = t.TeamMemberId2,
                    TeamMemberId3 = t.TeamMemberId3,
                    TeamMemberId4 = t.TeamMemberId4,
                    TeamMemberId5 = t.TeamMemberId5,

                    UserMail = _ticketingSystemDbContext.Users.Where(u => u.UserId == t.UserId).Select(u => u.Email).FirstOrDefault(),
                    TeamMemberMail = _ticketingSystemDbContext.Users.Where(u => u.UserId == t.TeamMemberId).Select(u => u.Email).FirstOrDefault(),
                    TeamMemberMail2 = _ticketingSystemDbContext.Users.Where(u => u.UserId == t.TeamMemberId2).Select(u => u.Email).FirstOrDefault(),
                    TeamMemberMail3 = _ticketingSystemDbContext.Users.Where(u => u.UserId == t.TeamMemberId3).Select(u => u.Email).FirstOrDefault(),
                    TeamMemberMail4 = _ticketingSystemDbContext.Users.Where(u => u.UserId == t.TeamMemberId4).Select(u => u.Email).FirstOrDefault(),
                    TeamMemberMail5 = _ticketingSystemDbContext.Users.Where(u => u.UserId == t.TeamMemberId5).Select(u => u.Email).FirstOrDefault(),

                    // Status fields for pipeline toggle
                    Status = t.Status,
                    StatusType = t.StatusType,

                    // All tags for this deal (collaboration + external)
                    DealTags = dealTagsForPage.Where(dt => dt.DealId == t.Id).Select(dt => dt.TagName).ToList(),
                    
                    // ⭐ RelatedPerson: For waiting-for filter & reply check
                    RelatedPerson = t.RelatedPerson != null ? new
                    {
                        t.RelatedPerson.Id,
                        t.RelatedPerson.Email
                    } : null,

                    // ⭐ EmailMessages: For pipeline card display (waiting-for info)
                    EmailMessages = needsEmailMessagesForDisplay
                        ? t.EmailMessages.Select(e => new
                        {
                            e.Id,
                            e.To,
                            e.From,
                            e.IsSent,
                            e.DealId
                        }).ToList()
                        : null
                }).ToList()
            };


            // PIPELINE PRIORITY STATUS FILTERING
            if (paginatedResult.Data != null && paginatedResult.Data.Any() && ticketPriority != TicketPriorityStatusEnum.All)
            {
                paginatedResult.Data = ticketPriority switch
                {
                    // ✅ WAITING FOR REPLY: Customer awaiting your response
                    TicketPriorityStatusEnum.WaitingForReply => paginatedResult.Data
                        .Where(t => t.DealMode == DealMode.Email &&  // Only email deals
                                  t.DealModeType == DealModeType.Inbound &&  // Incoming emails only
                                  t.Status != null && t.Status != DealCloseStatus.Closed.ToString() &&  // Still active
                                  t.RelatedPerson != null && t.RelatedPerson.Email != null &&  // Customer has email
                                  // 🎯 RECEIVER HAS REPLIED = SENDER (customer) is WAITING for YOUR response
                                  t.EmailMessages != null && t.EmailMessages.Any(e => e.IsSent))
                        .Cast<PipelineBoardDeals>()
                        .ToList(),

                    TicketPriorityStatusEnum.FollowUpNeeded => paginatedResult.Data
                    .Where(t => t.DealMode == DealMode.Activity ||
                      (t.DealMode == DealMode.Email &&
                       t.DealModeType == DealModeType.Outbound &&
                       t.Status != null && t.Status != DealCloseStatus.Closed.ToString()))
                    .Cast<PipelineBoardDeals>()
                    .ToList(),

                    // ✅ UNTOUCHED: No activities or replies yet
                    TicketPriorityStatusEnum.Untouched => paginatedResult.Data
                    .Where(t => t.Status == DealCloseStatus.NotStarted.ToString())
                    .Cast<PipelineBoardDeals>()
                    .ToList(),

                    // ✅ CLOSED DEALS: Only fully closed deals
                    TicketPriorityStatusEnum.ClosedDeals => paginatedResult.Data
                        .Where(t => t.Status == DealCloseStatus.Closed.ToString())
                        .Where(t => t.DealWeight == WinProbabilityStatus.Closed.ToString())
                        .Cast<PipelineBoardDeals>()
                        .ToList(),

                    // ✅ LOST DEALS: Only fully lost deals
                    TicketPriorityStatusEnum.LostDeals => paginatedResult.Data
                        .Where(t => t.Status == DealCloseStatus.Closed.ToString())
                        .Where(t => t.DealWeight == WinProbabilityStatus.Lost.ToString())
                        .Cast<PipelineBoardDeals>()
                        .ToList(),

                    // ✅ CLOSING THIS WEEK: Only active deals closing this week
                    TicketPriorityStatusEnum.ClosingThisWeek => paginatedResult.Data
                        .Where(t => t.Status != null && t.Status != DealCloseStatus.Closed.ToString())  // Still active
                        .Where(t => t.DueDate != null && DateTime.Parse(t.DueDate).ToUniversalTime() <= DateTime.UtcNow.AddDays(7))  // Due this week
                        .Cast<PipelineBoardDeals>()
                        .ToList(),

                    _ => paginatedResult.Data
                };
            }

            // smart card filtering for latest reply capability
            ApplyPostPaginatePipelineFiltering(filterBy, paginatedResult);

            if (paginatedResult.Data is not null && paginatedResult.Data.Any())
            {
                response.StatusCode = 200;
                response.Message = "Operation successful. Filters applied.";
                response.ResponseData = paginatedResult;
            }
            else
            { 
                response.StatusCode = 200;
                response.Message = "Operation successful. No results found.";
                response.ResponseData =  new PaginatedResult<PipelineBoardDeals> { TotalCount = 0, Data = new List<PipelineBoardDeals>() };
            }


            return response;
        }
    }
}
