/*
 * Loads one pipeline owned by the caller's parent account and returns its deals in one of two
 * shapes, together with that account's ordered deal display columns. The display type is checked
 * first. The pipeline is then looked up with its boards, scoped to the parent id. Grid requests
 * call GetGridDeals. Table requests count the pipeline's deals and call GetTableDeals for one
 * page. Every exception is turned into a 500 response.
 */
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.RoleEnums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using AutoMapper;
using System.Collections;
using ClosedXML.Excel;
using Azure;
using Microsoft.EntityFrameworkCore.Infrastructure;
using static obnora.Utils.Enums.Pipelines;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo
    {
        /// <summary>
        /// The status code shows the outcome: 409 for a bad display type, 404 for an unknown
        /// pipeline, 200 on success and 500 on any exception.
        /// </summary>
        public async Task<DynamicResponseType<PiplelineDisplayTypeResponse?>> FetchPiplelineById(Guid pipelineId, PaginationFilter paginationFilter, string displayType, string? activityType, DealFilterBy? filter, WorkModes workMode, string? searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy)
        {
            DynamicResponseType<PiplelineDisplayTypeResponse?> response = new();

            //validate paginationFilter
            paginationFilter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

            // This stays 0 for grid requests, so their pagination reports TotalCount 0, TotalPages
            // 0 and HasNext false.
            int totalRecords = 0;

            try
            {
                // The comparison is case-sensitive, so "Grid" is rejected before any database
                // work.
                if(displayType != "grid" && displayType != "table")
                {
                    response.StatusCode = 409;

                    response.Message = "The provided display type is invalid! Please ensure that you are using either 'grid' or 'table' display type.";

                    return response;
                }

                Guid loggedInUserId = _jwt.ExtractUserId();

                //Extract ParentId
                var parentId = new ExtractParentId(_context);

                // All later queries filter by this parent id rather than the logged-in user, so
                // users under the same parent see the same pipelines, deals and columns.
                Guid parentIdGuid = await parentId.GetParentIdAsync(loggedInUserId);

                //Fetch User Visibility
                VisibilityLevel visibility = await new GetVisibilityLevel(_context).GetVisibilityAsync(loggedInUserId, "Tickets");

                //Fetch Pipeline
                Pipeline? pipeline = await  _context.Pipelines.AsNoTracking().Where(p => p.Id == pipelineId && p.UserId == parentIdGuid).Include(p => p.Boards).AsSplitQuery().FirstOrDefaultAsync();

                // This also happens when the pipeline exists but belongs to a different parent
                // account.
                if(pipeline == null)
                {
                    response.StatusCode = 404;

                    response.Message = "No such pipeline found!";

                    return response;
                }

                //Serialize Deals
                PipelineDetailResponse? responseGrid;

                IEnumerable<GetDealTableResponseDto>? responseTable;

                switch(displayType)
                {
                    case "grid":
                        responseGrid = await GetGridDeals(pipelineId, parentIdGuid, activityType, filter, workMode, searchQuery, pipelineDealSearchFilterBy);

                        responseTable = null;

                        break;

                    case "table":
                        // The count ignores activityType and filter, so TotalCount covers every
                        // deal in the pipeline even when the page itself is filtered.
                        totalRecords = await _context.Deals.Where(deal => deal.UserId == parentIdGuid && deal.Board.PipelineId == pipelineId).CountAsync();

                        responseTable = await GetTableDeals(pipelineId, parentIdGuid, activityType, paginationFilter, filter);

                        responseGrid = null;

                        break;

                    // This branch is unreachable after the check above; it keeps both result
                    // variables definitely assigned.
                    default:

                        responseTable = null;

                        responseGrid = null;

                        break;
                }

                //Serialize Pipeline Fields
                response.StatusCode = 200;

                response.Message = "Pipeline fetched successfully!";

                // Columns are ordered by Index and boxed as anonymous objects, and a field named
                // "Created Date" is shown as "Created At".
                var pipelineFields = await _context.DealDisplayFields.Where(x => x.UserId == parentIdGuid).OrderBy(x => x.Index).Select(x => (object)new
                {
                    isCustomField = x.IsCustomField,
                    Id = x.Id,
                    Name = x.Name == "Created Date" ? "Created At" : x.Name,
                    IsDisplayed = x.IsDisplayed,
                    Index = x.Index
                }).ToListAsync();

                //Serialize data
                response.Data = new PiplelineDisplayTypeResponse
                {
                    Id = pipeline.Id,
                    Name = pipeline.Name,
                    HasChildren = false,
                    Columns = pipelineFields,
                    ResponseGrid = responseGrid,
                    ResponseTable = responseTable,
                    PaginationData = new PaginationData
                    {
                        HasNext = paginationFilter.PageNumber * paginationFilter.PageSize < totalRecords,
                        HasPrevious = paginationFilter.PageNumber > 1,
                        CurrentPage = paginationFilter.PageNumber,
                        TotalCount = totalRecords,
                        TotalPages = (int)Math.Ceiling((double)totalRecords / paginationFilter.PageSize)
                    }
                };
            }
            catch(Exception e)
            {
                // For example, with page 2, size 10 and 25 records, HasNext is 20 < 25 (true) and
                // TotalPages is ceil(2.5) = 3.
                response.StatusCode = 500;
                // Only one level of inner exception is unwrapped, and the message goes to the
                // caller.
                response.Message = e.InnerException == null ? e.Message : e.InnerException.Message;
            }

            return response;
        }
    }
}
