/*
 * Builds the board summary for one pipeline within a parent's scope. The caller is resolved from
 * the JWT and their visibility level is fetched. The pipeline is then loaded, the visible deal ids
 * are collected, and board data is attached to those deals according to the work mode. Default,
 * status-timeout and me modes return the pipeline's own boards with deal counts, while priority
 * mode returns three synthetic Low, Medium and High boards counted from a searched deal query.
 */
using obnora.DTO.Sales.PipelineDto;
using obnora.Utils.Enums;
using static obnora.Utils.Enums.Pipelines;
using obnora.Utils.Helper;
using MailKit.Search;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class PipelineRepo : IPipelineRepo
{
    /// <summary>
    /// searchQuery and pipelineDealSearchFilterBy are only used in priority mode; activityType goes
    /// to GetPipeline and filter goes to GetDealIds.
    /// </summary>
    public async Task<PipelineDetailResponse> GetPipelineDetails(string? searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy, WorkModes workMode, Guid parentId, Guid pipelineId, string? activityType, DealFilterBy? filter)
    {
        var pipelineDetails = new PipelineDetailResponse();

        // The extracted id is round-tripped through a string, so Guid.Parse throws FormatException
        // if it is not GUID-shaped.
        var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());

        // The visibility level looked up for the "Tickets" module decides which deal ids
        // GetDealIds returns.
        var visibilityLevel = await new GetVisibilityLevel(_context).GetVisibilityAsync(authUserId, "Tickets"); // helper for visibility level extraction

        // Get Pipeline by ID
        var pipeline = await GetPipeline(pipelineId, parentId, activityType);

        if (pipeline == null)
        {
            // The response is returned as constructed, with no boards assigned.
            return pipelineDetails;
        }

        var dealIds = await GetDealIds(pipeline, authUserId, parentId, visibilityLevel, filter);

        // Later branches read pipeline.Boards, so this reassignment must happen before them.
        pipeline.Boards = AttachBoardDataToDeals(dealIds, pipeline.Boards, workMode);

        if (workMode == WorkModes.Default || workMode == WorkModes.StatusTimeout || workMode == WorkModes.MeMode)
        {
            // Null boards are dropped here so that the OrderBy and projection below never
            // dereference a null entry.
            pipeline.Boards = pipeline.Boards.Select(board =>
            {
                if (board == null) return null; // Handle null boards

                return board!;
            }).Where(board => board != null) // Filter out any null boards
            .ToList()!;

            // A board whose Deals is null counts as 0. For example, boards with Index 2, 0, 1 come
            // out ordered 0, 1, 2.
            var boardDetails = pipeline.Boards
                .OrderBy(b => b.Index)
                .Select(b => new PipelineBoardResponseDto()
                {
                    Id = b.Id,
                    Name = b.Name,
                    Color = b.Color,
                    Index = b.Index,
                    PipelineId = b.PipelineId,
                    DealCount = b.Deals?.Count ?? 0
                })
                .ToList();

            pipelineDetails.Boards = boardDetails;


        }
        else if (workMode == WorkModes.Priority)
        {
            // The base query is limited to deals whose UserId is parentId and is not tracked, then
            // ApplyPipelineSearch narrows it with the search text and the chosen filter field.
            var deals = PipelineRepo.ApplyPipelineSearch(searchQuery, pipelineDealSearchFilterBy,
                    query: _context.Deals
                    .Include(d => d.Activities)
                    .Include(d => d.Board)
                    .Include(d => d.DealTeams)
                        .ThenInclude(dt => dt.Team)
                    .Include(d => d.DealUsers)
                        .ThenInclude(du => du.User)
                    .Include(d => d.ContactDeals)
                        .ThenInclude(cd => cd.Contact)
                    .Include(c => c.Organization)       //don't user ThenInclude it cause it's 1:1 relation
                    .Include(d => d.DealReasons)
                        .ThenInclude(d => d.Reason)
                    .Include(d => d.DealReasons)
                        .ThenInclude(d => d.ReasonRemark)
                    .Include(d => d.DealTags)
                    .ThenInclude(d => d.Tag)
                    .Where(p => p.UserId == parentId)
                    .AsNoTracking()
                    .AsSplitQuery()
                    .AsQueryable());

            pipelineDetails.Boards = new List<PipelineBoardResponseDto>
            {
                new PipelineBoardResponseDto()
                {
                    // The ids are new on every call, so these boards have no stable identity
                    // across requests. Index 1 is High and 3 is Low, so ordering by Index lists
                    // High first. Each DealCount runs its own count, restricted to deals whose
                    // board belongs to this pipeline.
                    Id = Guid.NewGuid(),
                    Name = TicketPriorityStatusEnum.Low.ToString() + " Priority",
                    Color = "",
                    Index = 3,
                    PipelineId = pipelineId,
                    DealCount = deals.Count(d => d.UserId == parentId && d.Board.PipelineId == pipelineId && d.TicketPriority == TicketPriorityStatusEnum.Low)
                },
                new PipelineBoardResponseDto()
                {
                    Id = Guid.NewGuid(),
                    Name = TicketPriorityStatusEnum.Medium.ToString() + " Priority",
                    Color = "",
                    Index = 2,
                    PipelineId = pipelineId,
                    DealCount = deals.Count(d => d.UserId == parentId && d.Board.PipelineId == pipelineId && d.TicketPriority == TicketPriorityStatusEnum.Medium)
                },
                new PipelineBoardResponseDto()
                {
                    Id = Guid.NewGuid(),
                    Name = TicketPriorityStatusEnum.High.ToString() + " Priority",
                    Color = "",
                    Index = 1,
                    PipelineId = pipelineId,
                    DealCount = deals.Count(d => d.UserId == parentId && d.Board.PipelineId == pipelineId && d.TicketPriority == TicketPriorityStatusEnum.High)
                }
            };
        }

        // Work modes other than those handled above leave Boards unassigned.
        return pipelineDetails;
    }
}
