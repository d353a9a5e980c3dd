/*
 * Filters, sorts and pages a user's sales activities with two stored procedures and merges their
 * rows with the visibility-filtered EF Core activity views. First, one procedure returns the
 * ordered activity ids for a page together with a total. Next, a second procedure returns contact,
 * coworker and maintenance details for those ids, and these are attached to the matching views.
 * The response then reports paging counts derived from that total. The listing of top-level
 * pipelines with their deals is also kept here.
 */
using obnora.Data;
using obnora.DTO;
using obnora.DTO.Activities;
using obnora.DTO.Pagination;
using obnora.DTO.Person;
using obnora.DTO.Sales.BoardDto;
using obnora.DTO.Sales.PipelineDto;
using obnora.Exceptions;
using obnora.Hubs;
using obnora.Migrations;
using obnora.Models;
using obnora.Services;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Prevalidation;
using obnora.Utils.Validation;
using Hangfire;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.Design;
using System.Data;
using static obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public partial class ActivityRepo : IActivitiesRepo
    {
        /// <summary>
        /// One row from the filter procedure: A is matched against activity ids, and B gives both
        /// the total (first row) and each row's sort position.
        /// </summary>
        private class ActivitySortKey
        {
            public Guid A { get; set; }
            public double? B { get; set; }
        }

        #region get All activity types
        /// <summary>
        /// Lists the user's root pipelines (no parent), with pipelines that have children first and
        /// then by name, each carrying its deals. It runs two queries and groups deals to pipelines
        /// in memory, so a pipeline without deals gets an empty sequence.
        /// </summary>
        public async Task<List<PipelineDealsDto>> GetActivityTypes(Guid parentId)
        {
            var pipelines = await _context.Pipelines.AsNoTracking().Where(p => p.UserId == parentId && p.ParentId == null).Select(p => new
            {
                p.Id,
                p.Name,
                HasChildren = p.Children.Any()
            }).OrderByDescending(p => p.HasChildren).ThenBy(p => p.Name).ToListAsync();

            var pipelineIds = pipelines.Select(p => p.Id).ToList();

            var deals = await _context.Deals.AsNoTracking().Where(d => pipelineIds.Contains(d.Board.PipelineId)).Select(d => new
            {
                d.Id,
                d.Name,
                d.Board.PipelineId
            }).ToListAsync();

            var result = pipelines.Select(p => new PipelineDealsDto
            {
                Id = p.Id,
                Name = p.Name,
                HasChildren = p.HasChildren,
                Deals = deals.Where(d => d.PipelineId == p.Id).Select(d => new IdNameDTO
                {
                    Id = d.Id,
                    Name = d.Name
                })
            }).ToList();

            return result;
        }
        #endregion
        #region  __api__/[GET]/v2/activity/filter
        public async Task<ActivityDisplayTypeResponse> FilterActivityV2(ActivityFilter? filterBy, int? sortBy, string search, PaginationFilter paginationFilter, bool desc)
        {
            // A filter whose text is not a Guid leaves parentId as Guid.Empty.
            var parentId = Guid.TryParse(filterBy?.ToString(), out var guidValue) ? guidValue : Guid.Empty;
            Guid userId = _currentUserService.UserId;
            Guid effectiveUserId= await _currentUserService.GetEffectiveUserId();
            // The override is set before the visibility lookup and the queries below run.
            _currentUserService.OverrideUserId = effectiveUserId;

            var visibilityLevel = await _currentUserService.GetVisibilityLevel("sales-activity");
            var acitivityIQuearable = await this.applyVisibility(visibilityLevel);

            #region gettin activity pipelines again for filtering
            Guid tempUserId = userId;

            var grandparentPipline = await _context.Pipelines.AsNoTracking().Where(d => d.UserId == tempUserId && d.Id == parentId).FirstOrDefaultAsync();
            if (grandparentPipline?.ParentId != null)
            {
                var grandparent = await _context.Pipelines.AsNoTracking().Where(p => p.Id == grandparentPipline.ParentId).Select(p => new
                {
                    p.Id,
                    p.Name,
                    HasChildren = p.Children.Any()
                }).FirstOrDefaultAsync();

                var parents = await _context.Pipelines.AsNoTracking().Where(p => p.ParentId == grandparent.Id).Select(p => new
                {
                    p.Id,
                    p.Name,
                    HasChildren = p.Children.Any()
                }).OrderByDescending(p => p.HasChildren).ThenBy(p => p.Name).ToListAsync();

                var pipelineIds = parents.Select(p => p.Id).ToList();

                var deals = await _context.Deals.AsNoTracking().Where(d => pipelineIds.Contains(d.Board.PipelineId)).Select(d => new
                {
                    d.Id,
                    d.Name,
                    d.Board.PipelineId
                }).ToListAsync();

                ActivityFilterType t = new();
                await t.GetActivityFilterType(parents, deals);

            }
            #endregion

            int desc1 = 0;
            if (desc)
                desc1 = 1;

            // desc becomes 1 or 0 for the procedure. Single quotes in search and order are
            // doubled, so O'Brien is sent as O''Brien.
            string query = $"exec sdb.procedure_activity_filter_and_sort '{effectiveUserId}', '{string.Join(",", visibilityLevel.UserIds)}','{filterBy}',{desc1},{sortBy},'{search?.Replace("'", "''")}','{Convert.ToString(paginationFilter.order)?.Replace("'", "''")}'";
            var activityIds = await DapperService.GetDataDapper<ActivitySortKey>(query);

            // With no rows, the total is 0 and later pages report nothing.
            var total = activityIds.Any() ? activityIds[0].B.Value : 0;

            // The ids are sent as one comma-joined string in the procedure's returned order.
            query = $"exec sdb.procedure_get_activity_for_ids '{_currentUserService.UserId}' ,'{string.Join(",", activityIds.Select(d => d.A.ToString()))}'";

            var activityResults = await DapperService.GetDataDapper<AcitivityDapperRes>(query);
            // The EF Core query returns only activities that are both visible to the user and in
            // the procedure's result.
            var activityIdQuery = acitivityIQuearable.Where(a => activityIds.Select(b => b.A).Contains(a.ActivityId));

            // Fetch activityViews as usual
            var activityViews = await activityIdQuery.ToListAsync();

            // Create a dictionary from activityIds and B
            var activityIdToSortOrder = activityIds.ToDictionary(item => item.A, item => item.B);

            // Sort activityViews based on activityIds order and B
            activityViews = activityViews
                .OrderBy(av => activityIdToSortOrder[av.ActivityId])
                .ToList();

            var activityDapperRes = activityResults.ToList();
            var view = activityDapperRes
                  .OrderBy(item => item.activity_id)
                  .ToList();

            // Attaches the detail rows to views by id. Detail rows with no visible view are
            // skipped, and views with no detail row keep their defaults.
            for (int i = 0; i < view.Count; i++)
            {
                var viewItem = activityViews.FirstOrDefault(av => av.ActivityId == view[i].activity_id);
                if (viewItem == null)
                    continue;
                viewItem.SetPreventiveMaintenance(view[i].preventive_maintenance ?? false);
                viewItem.SetContactPersons(view[i].contactpersons);
                viewItem.SetAssignees(view[i].coworkers);
            }

            Int64 pageNumber = 0;

            // A missing or zero page number is treated as page 1. It is then made zero-based for
            // the offsets below.
            if (paginationFilter.pageNumber == null || paginationFilter.pageNumber == 0)
                paginationFilter.pageNumber = 1;
            if (paginationFilter.pageNumber != null)
                pageNumber = (Int64)paginationFilter.pageNumber - 1;

            var totalData = total;

            // Example: a total of 27 with page size 10 gives 2.7, which is rounded up to 3 pages.
            // A total of 0 gives 0 pages.
            var totalPages = totalData != 0 ? (double)totalData / (double)paginationFilter.pageSize : totalData;
            return new ActivityDisplayTypeResponse
            {
                ActivityView = activityViews,
                Total = (long)totalData,
                TotalPages = Math.Ceiling(totalPages),
                currentviewrowcount = activityViews.Count(),
                From = (long)((pageNumber) * (long)paginationFilter.pageSize + 1),
                To = (long)((pageNumber) * (long)paginationFilter.pageSize + 1) + activityViews.Count() - 1

            };
        }
        #endregion
    }
}
