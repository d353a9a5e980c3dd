/*
 * Declares activity task CRUD; add and update share CreateActivityTaskDto, and listing takes
 * search, a nullable integer sort code and a PaginationFilter for one activity.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo;

public interface IActivityTaskRepo
{
    Task<ResponseType> AddTask(CreateActivityTaskDto dto);
    Task<ResponseType> UpdateTask(Guid Id, CreateActivityTaskDto dto);
    Task<ResponseType> GetTasks(Guid activityId, string Search, int? SortBy, PaginationFilter paginationFilter);
    Task<ResponseType> DeleteTask(Guid Id);
}
