/*
 * Lists the signed-in user's activities for one status as a page of display-ready rows. The method
 * first picks a base query scoped by the user's parent account and visibility level, then narrows
 * it by status, filter, search and sort before projecting and paging. Dates are converted to the
 * user's timezone and formatted with the user's date and time formats from the request context.
 * Any exception is turned into a 500 response carrying the exception message.
 */
using AutoMapper;
using obnora.DTO;
using obnora.MappingProfiles;
using obnora.Models;
using obnora.Models.App;
using obnora.Utils.Enums;
using obnora.Utils.Extensions;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using FluentValidation;
using FluentValidation.Results;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public partial class ActivityRepo(PgDbContext context, IHttpContextAccessor httpContextAccessor, TimezoneHelpers.ITimezoneHelper timezoneHelper) : IActivitiesRepo
{
    public async Task<DynamicResponseType<PaginatedResult<ActivitiesStatusDto>>> GetAllActivities(ActivityFilter filter, Guid statusId, string sortBy, string search, string filterBy = "None")
    {
        var responseType = new DynamicResponseType<PaginatedResult<ActivitiesStatusDto>>();
        try
        {
            var userCurrency = httpContextAccessor.ExtractCurrency();

            var userTimezone = httpContextAccessor.ExtractTimezone();
            var userDateFormat = httpContextAccessor.ExtractDateFormat();
            var userTimeFormat = httpContextAccessor.ExtractTimeFormat();
            // An empty status id becomes null, so the status filter below then matches activities
            // that have no status.
            Guid? activityStatusId = statusId != Guid.Empty ? statusId : null;

            var userId = httpContextAccessor.ExtractUserId();
            // The user id is round-tripped through a string; a value that is not a valid GUID
            // throws here and ends in the 500 branch.
            Guid loggedInUserId = Guid.Parse(userId.ToString());
            var parentIdExtractor = new ExtractParentId(httpContextAccessor);
            var parentId = await parentIdExtractor.GetParentIdAsync(loggedInUserId);

            var getAllUsersVisibility = new GetVisibilityLevel(httpContextAccessor);
            var visibilityLevel = await getAllUsersVisibility.GetVisibilityAsync(loggedInUserId, "Activities");

            IQueryable<Activity> leadsQuery;

            // Users who are their own parent, or whose visibility for "Activities" is All, get the
            // query for the whole parent account; everyone else goes through the team-or-self
            // scoping.
            if (parentId == loggedInUserId || visibilityLevel == RoleEnums.VisibilityLevel.All)
            {
                leadsQuery = GetAllActivities(parentId);
            }
            else
            {
                leadsQuery = await GetActivitiesForTeamsOrSelf(parentId, loggedInUserId, visibilityLevel);
            }

            // Equality against a nullable id. For example, statusId = Guid.Empty gives
            // activityStatusId = null, so only activities with a null ActivityStatusId remain, and
            // they later project to the "Without Status" placeholder.
            leadsQuery = leadsQuery.Where(a => a.ActivityStatusId == activityStatusId);
            leadsQuery = ApplyStatusFilter(leadsQuery, statusId);
            leadsQuery = ApplyFilters(leadsQuery, filterBy);
            leadsQuery = ApplySearch(leadsQuery, search);
            leadsQuery = ApplySorting(leadsQuery, sortBy);

            var allActivities = await leadsQuery.ToListAsync();

            // The projection is built on the already sorted query, so the order chosen by
            // ApplySorting carries into the page.
            var orderedQuery = leadsQuery;

            var activitesStatusQuery = orderedQuery
            .Select(a => new ActivitiesStatusDto
            {
                Id = a.Id,
                UserName = a.User.Name,
                Name = a.Name,
                DueTime = a.DueTime,
                Description = a.Description,
                AssignedTo = a.ActivityUsers.Any() ? a.ActivityUsers.Select(query => new ActivityUserTeamDto
                {
                    Id = query.UserId,
                    Name = query.User.Name
                }).ToList() : null,
                CreatedBy = a.CreatedBy.Name,
                ClosingDate = timezoneHelper.ConvertToLocalTime(a.Date, userTimezone).ToString(userDateFormat),
                ActivityDescription = a.Description,
                CreatedAt = timezoneHelper.ConvertToLocalTime(a.CreatedAt, userTimezone).ToString(userDateFormat + " - " + userTimeFormat),
                UpdatedAt = timezoneHelper.ConvertToLocalTime(a.UpdatedAt, userTimezone).ToString(userDateFormat + " - " + userTimeFormat),
                Status = a.ActivityStatus != null ? new StatusDto
                {
                    Id = a.ActivityStatus.Id,
                    Name = a.ActivityStatus.Name,
                    Color = a.ActivityStatus.Color,
                    Type = a.ActivityStatus.StatusType.ToString()
                } : new StatusDto
                {
                    Id = Guid.Empty,
                    Name = "Without Status",
                    Color = "#949CAF",
                    Type = "None"
                }
            });

            // Paging runs on the projected query, using the page size and page number from the
            // filter.
            PaginatedResult<ActivitiesStatusDto> paginatedActivities = await activitesStatusQuery.ToPageAsync(filter.PageSize, filter.PageNumber);

            responseType.StatusCode = 200;
            responseType.Message = "Activities found!";
            responseType.Data = new PaginatedResult<ActivitiesStatusDto>
            {
                Data = paginatedActivities.Data,
                Count = paginatedActivities.Count,
                Pagination = paginatedActivities.Pagination
            };

            return responseType;
        }
        catch (Exception ex)
        {
            // Every failure, including parse errors and database errors, is reported as 500 with
            // the raw exception message and no data.
            responseType.StatusCode = 500;
            responseType.Message = ex.Message;
            return responseType;
        }
    }
}
}
