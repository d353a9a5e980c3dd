/*
 * Builds one page of activities for the calling user from the user id and display preferences held
 * in the token. The base query is scoped by the user's parent account and their visibility level
 * for activities, then narrowed by filters, ordered, and searched. The whole result is loaded into
 * display objects with dates, times and amounts already formatted as strings. Paging and page
 * counts are then computed in memory over that list.
 */
using obnora.DTO;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.TokenClaims;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public partial class ActivityRepo : IActivitiesRepo
    {
        /// <summary>
        /// Runs the full listing pipeline through GetAllActivitiesAsync and returns only the table
        /// part of its result.
        /// </summary>
        private async Task<ActivityTableResponse> CreateTableResponse(IQueryable<Activity> activitiesQuery, string search, int? sortBy, ActivityFilter? filterBy, PaginationFilter paginationFilter) =>
            (await GetAllActivitiesAsync(filterBy, sortBy, paginationFilter, search))!.ResponseTable;
        public async Task<ActivityDisplayTypeResponse?> GetAllActivitiesAsync(ActivityFilter? filterBy, int? sortBy, PaginationFilter paginationFilter, string search)
        {

            // Timezone, date and time formats and currency all come from the token's claims, so
            // every formatted value below follows the caller's own settings.
            string userTimezone = _jwt.ExtractTimezone();
            string userDateFormat = _jwt.ExtractDateFormat();
            string userTimeFormat = _jwt.ExtractTimeFormat();
            string userCurrency = _jwt.ExtractCurrency();
            Guid userId = _jwt.ExtractUserId();
            Guid parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(userId);
            VisibilityLevel visibilityLevel = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(userId, "Activities");

            
            // An owner (parent id equal to their own id) or a user with All visibility gets every
            // activity under the parent; anyone else gets a query limited by team or self
            // according to their level.
            var activitiesQuery = parentId == userId || visibilityLevel == VisibilityLevel.All ?
                                                    GetAllActivities(parentId) :
                                                    await GetActivitiesForTeamsOrSelf(parentId, userId, visibilityLevel);

            activitiesQuery = ApplyFilters(activitiesQuery, filterBy);

            activitiesQuery = ApplySorting(activitiesQuery, sortBy);

            activitiesQuery = ApplySearch(activitiesQuery, search);

            // The projection is materialised in full before paging, so the formatting helper calls
            // run in memory, and the count below covers every matching row.
            var dto = await activitiesQuery.Select(a => new ActivitiesStatusDto
            {
                Id = a.Id,
                UserName = a.User.Name,
                Name = a.Name,
                DueTime = a.DueTime,
                Description = a.Description,
               
                RelatedTo = a.Deal != null ? new RelatedToDto
                {
                    PipelineId = a.Deal.Board.PipelineId,
                    DealId = a.Deal.Id,
                    DealName = a.Deal.Name,
                    ClosingDate = a.Deal.ClosingDate == null ? null : _timezoneHelper.ConvertToLocalTime(a.Deal.ClosingDate.Value, userTimezone).ToString(userDateFormat),
                    Amount = a.Deal.Amount == null ? null : $"{userCurrency[0]} {a.Deal.Amount.Value.ToString("N2")}",
                    Stage = a.Deal.Board.Name,
                } : null,
                ClosingDate = _timezoneHelper.ConvertToLocalTime(a.Date, userTimezone).ToString(userDateFormat),
                ActivityDescription = a.Description,
                CreatedAt = _timezoneHelper.ConvertToLocalTime(a.CreatedAt, userTimezone).ToString(userDateFormat + " - " + userTimeFormat),
                UpdatedAt = _timezoneHelper.ConvertToLocalTime(a.UpdatedAt, userTimezone).ToString(userDateFormat + " - " + userTimeFormat),
                AssignedTo = a.ActivityUsers.Select(au => new ActivityUserTeamDto() { Id = au.UserId, Name = au.User.Name }).ToList(),

                Status = a.ActivityStatus != null ?
             new StatusDto
             {
                 Id = a.ActivityStatus.Id,
                 Name = a.ActivityStatus.Name,
                 Color = a.ActivityStatus.Color,
                 Type = a.ActivityStatus.StatusType.ToString() // 👈 include status type
             } :
             new StatusDto
             {
                 Id = Guid.Empty,
                 Name = "Without Status",
                 Color = "#949CAF",
                 Type = "None"
             },

                CreatedBy = a.CreatedBy != null ? a.CreatedBy.Name : null

            }).ToListAsync();

            var validFilter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

            // Page 3 with size 10 skips 20 rows and takes up to 10.
            var pagedData = dto.Skip((validFilter.PageNumber - 1) * validFilter.PageSize)
                   .Take(validFilter.PageSize).ToList();

            var totalRecords = dto.Count();

            var response = new ActivityTableResponse
            {
                

                HasNext = validFilter.PageNumber * validFilter.PageSize < totalRecords ? true : false,
                HasPrevious = validFilter.PageNumber > 1 ? true : false,
                CurrentPage = validFilter.PageNumber,
                PageSize = validFilter.PageSize,
                TotalCount = totalRecords,
                TotalPages = (int)Math.Ceiling((double)totalRecords / validFilter.PageSize),

                Data = pagedData
            };

            return new ActivityDisplayTypeResponse
            {
               
                ResponseTable = response
            };
        }
    }
}
