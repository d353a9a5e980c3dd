/*
 * Loads one pipeline that belongs to the caller's parent account and returns it in either "grid"
 * or "table" form. The pipeline, its boards, deals, activities and activity statuses are read for
 * it and its children. The deal query is narrowed first by the caller's visibility level and then
 * by the filter string, and activity counts are worked out from it. The display type decides
 * whether grid deals or a page of table deals is built. The result is packed with the child list,
 * the account's display columns and pagination data. Any thrown exception is turned into a 500
 * response.
 */
using AutoMapper;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo
    {
        public async Task<DynamicResponseType<PiplelineDisplayTypeResponse>> GetPipelineById(Guid pipelineId,PaginationFilter paginationFilter, string displayType,
            string workMode, string filter,
            string activityType)
        {
            var response = new DynamicResponseType<PiplelineDisplayTypeResponse>();
            // Copies the page number and page size into a separate filter object, which the table
            // query and the pagination block below both use.
            var paginationResponse = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
            var totalCount = 0;
            try
            {
                // Only the exact lowercase strings "grid" and "table" pass; anything else returns
                // 409 before any database work.
                if (displayType is not ("grid" or "table"))
                {
                    response.StatusCode = 409;
                    response.Message =
                        "The provided display type is invalid! Please ensure that you are using either 'grid' or 'table' display type.";
                    return response;
                }

                var userId = _jwt.ExtractUserId();

                // The pipeline, deals and column queries below are scoped by parentId rather than
                // userId, so users under one parent account share the same data.
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(userId);

                // The visibility level is read for the "Tickets" feature and is used only to
                // restrict deals below.
                var visibilityLevel = await new GetVisibilityLevel(_context).GetVisibilityAsync(userId:userId, feature: "Tickets");

                // Requiring both the id and the parentId means a pipeline owned by another account
                // is reported as not found, just like a missing one. AsSplitQuery sends the two
                // include chains as separate SQL queries instead of one wide join.
                var pipelineDetail = await _context.Pipelines
                    .AsNoTracking()
                    .Where(p => p.Id == pipelineId && p.UserId == parentId)
                    .Include(p => p.Boards)  // Fetch boards
                        .ThenInclude(b => b.Deals)  // Fetch deals associated with the boards
                            .ThenInclude(d => d.Activities)  // Fetch activities related to deals
                                .ThenInclude(a => a.ActivityStatus)  // Fetch status of activities
                    .AsNoTracking()
                    .Include(p => p.Children)  // Fetch the children of the pipeline
                        .ThenInclude(p => p.Boards)
                            .ThenInclude(b => b.Deals)
                                .ThenInclude(d => d.Activities)
                                    .ThenInclude(a => a.ActivityStatus)
                    .AsNoTracking()
                    .AsSplitQuery()
                    .FirstOrDefaultAsync();
                if (pipelineDetail is null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such pipeline found!";
                    return response;
                }

                // Visibility is applied first, so the filter on the next line only narrows deals
                // the caller may already see.
                var dealsQuery = await ApplyDealVisibilityFilter(pipelineId, parentId, userId, visibilityLevel);

                dealsQuery = await ApplyDealFilterBy(dealsQuery, filter, userId,parentId);

                var activityCounts = CalculateActivityCounts(pipelineDetail, dealsQuery);

                // Only one of these is set by the switch; the other stays null in the response.
                var responseGrid = default(PipelineDetailResponse);
                var responseTable = default(IEnumerable<GetDealTableResponseDto>);

                switch (displayType)
                {
                    case "grid":
                        responseGrid = await GetGridDeals(
                            pipelineId: pipelineId,
                            parentId: parentId,
                            activityType: activityType,
                            filter: filter,
                            workMode: workMode,
                            searchString:"",
                            filterBy: PipelineDealSearchFilterBy.None);
                        break;
                    case "table":
                        // totalCount is set only in the table branch, so a grid response reports
                        // TotalCount 0, TotalPages 0 and HasNext false. This count covers every
                        // deal of the parent account on the pipeline's boards.
                        totalCount = await _context.Deals.Where(deal => deal.UserId == parentId && deal.Board.PipelineId == pipelineId).CountAsync();
                        responseTable =
                            await GetTableDeals(pipelineId, parentId, activityType, paginationResponse,filter);
                        break;
                }

                response.StatusCode = 200;
                response.Message = "Pipeline fetched successfully!";
                var childrenList = new List<PipelineList>();
                foreach (var child in pipelineDetail.Children)
                {
                    var childListDto = new PipelineList()
                    {
                        Id = child.Id,
                        Title = child.Name,
                    };

                    childrenList.Add(childListDto);
                }

                // Columns come back in their stored Index order, and a field stored as "Created
                // Date" is sent as "Created At".
                var columns = await _context.DealDisplayFields
                    .Where(x => x.UserId == parentId)
                    .OrderBy(x => x.Index)
                    .Select(x => new
                    {
                        x.IsCustomField,
                        x.Id,
                        name = (x.Name == "Created Date") ? "Created At" : x.Name,
                        x.IsDisplayed,
                        x.Index
                    })
                    .ToListAsync<dynamic>();

                // This will preseve the old data strucutre so that client doesn't break, modifcations 
                // might be necessary later on.
                response.Data = new PiplelineDisplayTypeResponse()
                {
                    Id = pipelineDetail.Id,
                    Name = pipelineDetail.Name,
                    HasChildren = pipelineDetail.Children.Count > 0,
                    Children = childrenList,
                    Columns = columns,
                    ResponseGrid = responseGrid,
                    ResponseTable = responseTable,
                    ActivitiesCounts = activityCounts,
                    PaginationData = new PaginationData()
                    {
                       HasNext = paginationResponse.PageNumber * paginationResponse.PageSize < totalCount,
                       HasPrevious = paginationResponse.PageNumber > 1,
                       CurrentPage = paginationResponse.PageNumber,
                       TotalCount = totalCount,
                       TotalPages =  (int)Math.Ceiling((double)totalCount / paginationResponse.PageSize), 
                    }
                    
                };
                return response;
            }
            catch (Exception ex)
            {
                // Failures in any helper or query end up here; the inner exception's message is
                // preferred when there is one.
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
