/*
 * Declares the main activity contract: listing with search, sort, filter, paging and a display
 * type, lookup, create and update, open, close and status changes, deletion, and statistics. Two
 * list methods return typed DynamicResponseType results instead of the plain ResponseType used by
 * the rest.
 */
using obnora.DTO;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Utils.Enums;
using obnora.Utils.Extensions;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo;

public interface IActivitiesRepo
{
    Task<DynamicResponseType<ActivityDisplayTypeResponse>> GetActivities(string Search, int? SortBy, ActivityFilter? FilterBy, PaginationFilter paginationFilter, string DisplayType);
    Task<ResponseType> GetActivityById(Guid activityId);
    Task<ResponseType> CreateActivity(CreateActivityDto activity);
    Task<ResponseType> UpdateActivity(ActivityUpdateDto activityUpdate, Guid Id);
    Task<ResponseType> GetPipelineDealsDDL();
    Task<ResponseType> GetUsersTeamsDDL();
    Task<ResponseType> UpdateStatus(Guid Id, Guid statusId);

    Task<ResponseType> CloseActivity(Guid activityId);
    Task<ResponseType> OpenActivity(Guid activityId);
    Task<ResponseType> DeleteActivity(Guid Id);
    /// <summary>
    /// The status id is nullable, so callers may pass null for it.
    /// </summary>
    Task<ResponseType> DeleteActivityStatus(Guid Id, Guid? statusId);

    Task<DynamicResponseType<PaginatedResult<ActivitiesStatusDto>>> GetActivitiesByStatus(PaginationFilter filter, Guid statusId, string search, int? sortBy, ActivityFilter? filterBy);
    Task<ResponseType> GetPiplineTickets();
    /// <summary>
    /// Called without an argument, statistics default to ActivityFilterNew.OverDueActivities.
    /// </summary>
    Task<ResponseType> GetActivityStatistics(ActivityFilterNew activityFilterNew = ActivityFilterNew.OverDueActivities);
    Task<ResponseType> GetClosedActivities(bool showAllClosed);
}
