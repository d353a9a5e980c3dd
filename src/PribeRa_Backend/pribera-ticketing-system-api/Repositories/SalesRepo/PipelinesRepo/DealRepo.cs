using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using Azure.Core;
using System.Net.Http.Json;
using CsvHelper;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Extensions;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Google.Apis.Storage.v1.Data;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;
using MimeKit;
using Newtonsoft.Json;
using NPOI.HSSF.Record;
using System;
using System.Linq.Expressions;
using Microsoft.Graph;
using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Models;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Config;
using HtmlAgilityPack;
using static System.Net.WebRequestMethods;
using Microsoft.AspNetCore.Mvc;
using static obnora.Utils.Enums.Pipelines;
using ClosedXML.Excel;
using MimeKit;
using Google.Apis.Storage.v1.Data;
using Google.Apis.Storage.v1.Data;
using obnora.Utils.TokenClaims;
using obnora.Utils.ResponseTypes;
using Newtonsoft.Json;
using System.Web;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo 
    {
        public async Task<DynamicResponseType<PaginatedResult<PipelineBoardDeals>>> GetDealsByBoardId(PaginationFilter filter, Guid boardId, string activityType, DealFilterBy? filterBy, string searchQuery, Guid pipelineId, WorkModes workMode, TicketPriorityStatusEnum ticketPriority, PipelineDealFilterBy pipelineDealFilterBy,
PipelineDealSearchFilterBy pipelineDealSearchFilterBy, bool? showAllClosed)
        {
            try
            {
                var deals = fdh.Deals.AsQueryable();


                deals = deals.Where(d => d.PipelineId == pipelineId && d.IsOpen && d.BoardId == boardId);

                var roleId = fdi.ExtractRoleId();

                var parentId = fdi.ExtractParentId();

                var userId = fdi.ExtractUserId();

                var timeZone = fdi.ExtractTimezone();

               deals=ApplyDealFilterBy(deals, filterBy, userId, parentId).Result;

               
                
                
                if (pipelineDealSearchFilterBy.Equals(PipelineDealSearchFilterBy.Users))
                {
                    // Check if deal has DealMembers
                    deals = deals.Where(d => d.DealMembers.Count>0);
                   
                }
                if (pipelineDealSearchFilterBy.Equals(PipelineDealSearchFilterBy.Date))
                {
                    if (DateTime.TryParse(searchQuery, out var parsedSearchDate))
                    {
                        var searchDate = parsedSearchDate.ToLocalTime().AddHours(1).AddSeconds(0).ToUniversalTime().Date;
                        // Adjusted to DB timezone
                        deals = deals.Where(q => q.ClosingDate.HasValue && q.ClosingDate.Value.Date == searchDate);
                    }
                }
                if (pipelineDealSearchFilterBy.Equals(PipelineDealSearchFilterBy.NextActivityDate))
                {
                    if (DateTime.TryParse(searchQuery, out var parsedSearchDate))
                    {
                        var searchDate = parsedSearchDate.ToLocalTime().AddHours(1).AddSeconds(0).ToUniversalTime().Date;
                        // Adjusted to DB timezone
                        deals = deals.Where(q => q.Activities.FirstOrDefault().Date == searchDate);
                    }
                }

                if (pipelineDealSearchFilterBy.Equals(PipelineDealSearchFilterBy.ClosingDate))
                {
                    if (DateTime.TryParse(searchQuery, out var parsedSearchDate))
                    {
                        var searchDate = parsedSearchDate.ToLocalTime().AddHours(1).AddSeconds(0).ToUniversalTime().Date;
                        // Adjusted to DB timezone
                        deals = deals.Where(q => q.ClosingDate.HasValue && q.ClosingDate.Value.Date == searchDate);
                    }
                }

                if (pipelineDealSearchFilterBy.Equals(PipelineDealSearchFilterBy.LastUpdated))
                {
                    if (DateTime.TryParse(searchQuery, out var parsedSearchDate))
                    {
                        var searchDate = parsedSearchDate.ToLocalTime().AddHours(1).AddSeconds(0).ToUniversalTime().Date;
                        // Adjusted to DB timezone
                        deals = deals.Where(q => q.UpdatedAt.Date == searchDate);
                    }
                }

                if (pipelineDealSearchFilterBy.Equals(PipelineDealSearchFilterBy.LeadInTime))
                {
                    if (DateTime.TryParse(searchQuery, out var parsedSearchDate))
                    {
                        var searchDate = parsedSearchDate.ToLocalTime().AddHours(1).AddSeconds(0).ToUniversalTime().Date;
                        // Adjusted to DB timezone
                        deals = deals.Where(q => q.CreatedAt.Date == searchDate);
                    }
                }
                if (pipelineDealSearchFilterBy.Equals(PipelineDealSearchFilterBy.LeadValue))
                {
                    if (DateTime.TryParse(searchQuery, out var parsedSearchDate))
                    {
                        var searchDate = parsedSearchDate.ToLocalTime().AddHours(1).AddSeconds(0).ToUniversalTime().Date;
                        // Adjusted to DB timezone
                        deals = deals.Where(q => q.LeadValue.Date == searchDate);
                    }
                }
                var pinnedActivities = new Dictionary<Guid, PinnedActivity?>();

                if (pipelineDealFilterBy.Equals(PipelineDealFilterBy.ExpectedProposalResponse))
                {
                    deals = deals.Where(d => d.ExpectedProposalResponse != null);
                }
                else if (pipelineDealFilterBy.Equals(PipelineDealFilterBy.New))
                {
                    deals = deals.Where(d => d.IsNew);
                }
                else if(pipelineDealFilterBy.Equals(PipelineDealFilterBy.Open))
                {
                    deals = deals.Where(d => !d.IsNew);
                }

                if (showAllClosed == false)
                {
                    deals = deals.Where(d => d.IsArchived==true);
                }


                var dealsData =  deals
                    .Select(d => new
                    {
                        deal = d,

                        contactAvatarData = fdh.Contacts
                            .Where(q => q.Id == d.PersonId)
                            .Select(q => new { q.FirstName, q.LastName, q.AvatarUrl })
                            .FirstOrDefault(),

                        dealUsersAvatarData = d.DealUsers
                            .Select(du => fdh.Users
                                .Where(q => q.Id == du.UserId)
                                .Select(q => new { q.FirstName, q.LastName, q.AvatarUrl })
                                .FirstOrDefault())
                            .ToList(),
                         deal_examinations = d.DealExaminations,
                         deal_proposals = d.DealProposals

                    })

                    .Select(projection => new PipelineBoardDeals
                    {
                        Id = projection.deal.Id,
                        BoardId = projection.deal.BoardId,
                        ArchiveVariantId = projection.deal.ArchiveVariantId,
                        PipelineId = projection.deal.PipelineId,
                        BoardOrder = projection.deal.BoardOrder,
                        BoardPosition = projection.deal.BoardPosition,
                        Title = projection.deal.Title,
                        ClosingDate = projection.deal.ClosingDate,
                        DaysSinceCreated = projection.deal.DaysSinceCreated,
                        IsArchived = projection.deal.IsArchived,
                        LeadValue = projection.deal.LeadValue,
                        LeadValueCurrency = projection.deal.LeadValueCurrency,
                        LeadValueIsEstimated = projection.deal.LeadValueIsEstimated,
                        PersonId = projection.deal.PersonId,
                        AssociatedBusiness = projection.deal.AssociatedBusiness,
                        UserId = projection.deal.UserId,
                        StatusId = projection.deal.StatusId,
                        LabelId = projection.deal.LabelId,
                        DealLabel = projection.deal.DealLabel,
                        CreatedAt = projection.deal.CreatedAt,
                        UpdatedAt = projection.deal.UpdatedAt,
                        Status = projection.deal.Status.ToUpper(),
                        ContactAvatar = projection.contactAvatarData != null
                            ? projection.contactAvatarData.FirstName[0] + "" + projection.contactAvatarData.LastName[0]
                            : "",
                        ContactAvataUrl = projection.contactAvatarData != null
                            ? projection.contactAvatarData.AvatarUrl ?? string.Empty
                            : "",
                        Currency = projection.deal.LeadValueCurrency,
                        TotalActivities = projection.deal.Activities.Count,
                        DealActivitySummary = GetActivityCount(projection.deal.Activities),
                        WonTime = projection.deal.LastStage.Equals("won", StringComparison.OrdinalIgnoreCase) ? projection.deal.UpdatedAt : DateTime.MinValue,

                        DealUsersAvatar = projection.dealUsersAvatarData
                            .Where(q => q!=null)
                            .Select(q => new DealUserAvatarData
                            {
                                Avatar = q.FirstName[0] + "" + q.LastName[0],
                                AvatarUrl = q.AvatarUrl
                            })
                            .ToList(),

                        ExpectedProposalResponse = projection.deal.ExpectedProposalResponse,
                        NextActivityTypeTitle = projection.deal.NextActTypeTitle,
                        NextActivityActivityType = projection.deal.NextActType,
                        NextActivityTitle = projection.deal.NextActTitle,
                        NextActivityDate = projection.deal.NextActivityDate,
                        IsNextActivityTypeRotten = projection.deal.IsRotten,
                        NextActivityIcon = projection.deal.IconPath ?? "",
                        NextActivityStatusText = GetLastActivityStatusText(projection.deal, fdk, timeZone).Item1,
                       NextActivityId = projection.deal.Activities.Where(q => q.Date == projection.deal.NextActivityDate).Select(q => (Guid?)q.Id).FirstOrDefault(),
                        NextActivityStatusColor = GetLastActivityStatusText(projection.deal, fdk, timeZone).Item2,

                        DealAuthor = fdh.Users
                            .Where(user => user.Id == projection.deal.UserId)
                            .Select(user => user.FirstName + " " + user.LastName)
                            .FirstOrDefault(),
                        AllDone = (projection.deal_examinations != null && projection.deal_examinations.Any(q => q.IsCompleted == true))
              || (projection.deal_proposals != null && projection.deal_proposals.Any(q => q.IsSubmitted == true)),
  
                    });


                if (filter != null)
                {
                    dealsData = dealsData.Skip((filter.PageNumber - 1) * (int)filter.PageSize).Take((int)filter.PageSize);
                }

                var dealss = await dealsData.ToListAsync();


                if (!string.IsNullOrWhiteSpace(pipelineDealSearchFilterBy.ToString()) && pipelineDealSearchFilterBy.Equals(PipelineDealSearchFilterBy.ActivityTitlesAndNotes))
                {
                    if(searchQuery == null)
                    {
                        searchQuery = "";
                    }
                    string query = searchQuery.ToLower();
                    
                    dealss = dealss
                          .Where(d => d.DealActivitySummary.Any(a =>
                              a.ActivityTitle.ToLower().Contains(query)) ||
                              (!string.IsNullOrWhiteSpace(d.NextActivityTitle)) &&
                              d.NextActivityTitle.ToLower().Contains(query))
                     .ToList();
                }
                
                foreach (var deal in dealss)
                {
                    pinnedActivities[deal.Id] = await GetPinnedActivity(deal.Id);
                }



                return Success<PaginatedResult<PipelineBoardDeals>>.SendResult(StatusCodeEnum.OK200, new()
                {
                    Data = dealss,
                    ActiveActivity = dealss.Select(deal => StaggerActivity(deal, fdk, timeZone)).ToList(),
                    PaginationData = filter,
                    PinnedDealActivities = dealss.Select(deal => StaggerDealActivities(deal, fdk, timeZone)).ToList(),
                    PinnedActivity = pinnedActivities
                }, filter!.PageNumber, (int)filter!.PageSize);


            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public static (string, int) GetLastActivityStatusText(Deal d, ITimezoneHelper timezoneHelper, string userTimeZone)
        {


            if (d.Activities.Count == 0)
            {
                return ("No Activity", 1);
            }

            var lastActivity = d.Activities.OrderByDescending(query => query.CreatedAt).FirstOrDefault();
            if (lastActivity == null)
            {
                return ("No Activity", 1);
            }

            if ((lastActivity.ActivityStatus != null && lastActivity.ActivityStatus.StatusType == ActivityStatusType.Incomplete))
            {
                return ("No Activity", 1);
            }
            var activityTime = lastActivity.Date;

            var currentTime = DateTime.UtcNow;

            var activityDifference = activityTime - timezoneHelper.ConvertToLocalTime(currentTime, userTimeZone);

            if (activityDifference.TotalSeconds < 0)
            {
                activityDifference = activityDifference.Duration();
                var daysOverdue = activityDifference.Days;
                var hoursOverdue = activityDifference.Hours;
                return ($"Late by {daysOverdue} day{(daysOverdue == 1 ? "" : "s")} and {hoursOverdue} hour{(hoursOverdue == 1 ? "" : "s")}", 2);
            }
            else if (activityTime.Date == timezoneHelper.ConvertToLocalTime(currentTime, userTimeZone).Date)
            {
                var hoursLeft = activityDifference.Hours;
                return ($"today after {hoursLeft} hour{(hoursLeft == 1 ? "" : "s")}", 3);
            }
            else if (activityTime.Date == timezoneHelper.ConvertToLocalTime(currentTime, userTimeZone).Date.AddDays(1))
            {
                var formattedTime = activityTime.ToString("hh:mm tt");
                return ($"Tomorrow at {formattedTime}", 3);
            }
            else
            {
                var daysLeft = activityDifference.Days;
                var hoursLeft = activityDifference.Hours;
                return ($"after {daysLeft} day{(daysLeft == 1 ? "" : "s")} and {hoursLeft} hour{(hoursLeft == 1 ? "" : "s")}", 3);
            }
        }

        private async Task<IQueryable<Deal>> ApplyDealFilterBy(IQueryable<Deal> deals, DealFilterBy? filter, Guid userId, Guid parentId)
        {

            deals.Where(d => d.ClosingDate != null).ToList().ForEach(d => d.ClosingDate = fdk.ConvertToLocalTime(d.ClosingDate.Value, fdi.ExtractTimezone()));

            var nextMonthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1);
            var nextMonthEnd = nextMonthStart.AddMonths(1).AddDays(-1);


            var thisMonthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            var thisMonthEnd = thisMonthStart.AddMonths(1).AddDays(-1);


            if (filter != null)
            {
                switch (filter)
                {
                    case DealFilterBy.All:
                        break;

                    case DealFilterBy.ClosingNextMonth:
                        deals = deals.Where(d => d.ClosingDate >= nextMonthStart && d.ClosingDate <= nextMonthEnd);

                        break;

                    case DealFilterBy.ClosingThisMonth:
                        deals = deals.Where(d => d.ClosingDate >= thisMonthStart && d.ClosingDate <= thisMonthEnd);

                        break;

                    case DealFilterBy.MyDeals:
                        if (userId == parentId)
                        {
                            deals = deals.Where(d => d.UserId == parentId);
                        }
                        else
                        {
                            var TeamIds = await fdh.UserTeams
                            .Where(x => x.UserId == userId)
                            .Select(x => x.TeamId)
                            .ToListAsync();

                            deals = deals.Where(d => d.DealUsers.Any(du => du.UserId == userId) ||
                            d.DealTeams.Any(dt => TeamIds.Contains(dt.TeamId)));

                        }
                        break;

                    case DealFilterBy.MyDealsClosingNextMonth:
                        if (userId == parentId)
                        {
                            deals = deals.Where(d => d.UserId == parentId && d.ClosingDate >= nextMonthStart && d.ClosingDate <= nextMonthEnd);
                        }
                        else
                        {
                            var TeamIds = await fdh.UserTeams
                            .Where(x => x.UserId == userId)
                            .Select(x => x.TeamId)
                            .ToListAsync();

                            deals = deals.Where(d => (d.DealUsers.Any(du => du.UserId == userId) ||
                            d.DealTeams.Any(dt => TeamIds.Contains(dt.TeamId))) && d.ClosingDate >= nextMonthStart && d.ClosingDate <= nextMonthEnd);

                        }
                        break;

                }
            }

            return deals;

        }
        public async Task<DynamicResponseType<DeleteDealResponseType>> MoveToBoard(MoveToBoardDto dto)
        {
            try
            {
                var deal = await fdh.Deals.FirstOrDefaultAsync(d => d.Id == dto.DealId);
                if (deal is null) { return Failed<DeleteDealResponseType>.SendResult(StatusCodeEnum.NotFound404, "Deal not found"); }


                var nextBoard = await fdh.Boards.FirstOrDefaultAsync(d => d.Id == dto.BoardId);
                if (nextBoard is null) { return Failed<DeleteDealResponseType>.SendResult(StatusCodeEnum.NotFound404, "Board not found"); }


                var currentBoard = await fdh.Boards.FirstOrDefaultAsync(d => d.Id == deal.BoardId);
                if (currentBoard is null) { return Failed<DeleteDealResponseType>.SendResult(StatusCodeEnum.NotFound404, "Board not found"); }


                deal.BoardId = dto.BoardId;
                deal.Status = nextBoard.Name;

                if (deal.IsArchived == true)
                {

                        deal.ArchiveVariantId = Guid.NewGuid();
                    
                   
                    deal.IsArchived = false;

                }
                await fdh.SaveChangesAsync();
                return new() { StatusCode = 200, InnerBody = new() { DealId = deal.Id } };
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public async Task<DynamicResponseType<DeleteDealResponseType>> MoveToBoardol(MoveToBoardDto dto)
        {
            try
            {
                var deal = await fdh.Deals.FirstOrDefaultAsync(d => d.Id == dto.DealId);
                if (deal is null) { return Failed<DeleteDealResponseType>.SendResult(StatusCodeEnum.NotFound404, "Deal not found"); }


                var nextBoard = await fdh.Boards.FirstOrDefaultAsync(d => d.Id == dto.BoardId);
                if (nextBoard is null) { return Failed<DeleteDealResponseType>.SendResult(StatusCodeEnum.NotFound404, "Board not found"); }


                var currentBoard = await fdh.Boards.FirstOrDefaultAsync(d => d.Id == deal.BoardId);
                if (currentBoard is null) { return Failed<DeleteDealResponseType>.SendResult(StatusCodeEnum.NotFound404, "Board not found"); }


                deal.BoardId = dto.BoardId;
                deal.Status = nextBoard.Name;
                if (deal.LastStage.Equals("won", StringComparison.OrdinalIgnoreCase))
                {
                    deal.UpdatedAt = DateTime.UtcNow;
                }
       
                if (deal.IsArchived == true)
                {

                    deal.ArchiveVariantId = Guid.NewGuid();

                    deal.IsArchived = false;

                }
                if (dto.AutoReplyTemplate && dto.TemplateBody != null)
                {
                    BackgroundJob.Schedule(() => SendAutoReplyEmailMessage(dealId: deal.Id.ToString(), pipelineId: deal.PipelineId.ToString(), delay: dto.Delay, templateBody: dto.TemplateBody), DateTime.Now);
                }
                
                await fdh.SaveChangesAsync();
                return new() { StatusCode = 200, InnerBody = new() { DealId = deal.Id } };
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public async Task SendAutoReplyEmailMessage(string dealId,string templateBody,string pipelineId, int delay)
        {
            try 
            {
                using (var scope = fdl.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<DatabaseContext>();


                    var repo = await dbContext.Emails.Where(qurey => qurey.PipelineId == Guid.Parse(pipelineId)).FirstOrDefaultAsync();
                    var scopes = new[] { "Mail.Read" };
                    var tokenCredential = new SimpleTokenCredential(repo.AccessToken);
                    var graphClient = new GraphServiceClient(tokenCredential, scopes);
                    var replyRequestBody = new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody();

                    var query = await dbContext.Deals.FirstOrDefaultAsync(query => query.Id == Guid.Parse(dealId));

                    var dF = await graphClient.Me.Messages[query.LinkedMessageId].CreateReplyAll.PostAsync(replyRequestBody);


                    var body = new Message
                    {
                        Body = new ItemBody
                        {
                            ContentType = BodyType.Html,
                            Content = templateBody,
                        }
                    };

                    await graphClient.Me.Messages[dF?.Id].PatchAsync(body);
                    await Task.Delay(delay);
                    await graphClient.Me.Messages[dF?.Id].Send.PostAsync();
                }

            }
            catch(Exception er)
            {
                Console.WriteLine(er);
                throw;
            }


        }
      
     
     
    }
}
