/*
 * Creates, lists, updates and deletes the checklist tasks of an activity. Each write saves first
 * and then calls IActivityLogsRepo to record a small HTML snippet with the HTML-encoded task name.
 * GetTasks loads every task of the activity from the database. It converts their dates to the
 * caller's local format, then searches, sorts and pages the list in memory. Every method turns an
 * exception into a 500 ResponseType carrying the inner or outer message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Models;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public class ActivityTaskRepo : IActivityTaskRepo
    {
        private readonly DatabaseContext dbContext;
        private readonly IJwtToken _jwt;
        private readonly IActivityLogsRepo _activityLogsRepo;
        private readonly ITimezoneHelper _timezoneHelper;

        public ActivityTaskRepo(
            DatabaseContext _dbContext,
            IJwtToken _jwt,
            IActivityLogsRepo _activityLogsRepo,
            ITimezoneHelper _timezoneHelper)
        {
            dbContext = _dbContext;
            this._jwt = _jwt;
            this._activityLogsRepo = _activityLogsRepo;
            this._timezoneHelper = _timezoneHelper;
        }
        /// <summary>
        /// A malformed ActivityId makes Guid.Parse throw, and that surfaces as a 500. The activity
        /// log is written only after the task is saved. If logging throws, the task is already
        /// stored but the caller still gets a 500.
        /// </summary>
        public async Task<ResponseType> AddTask(CreateActivityTaskDto dto)
        {
            try
            {
                var userTimezone = _jwt.ExtractTimezone();
                var authUserId = _jwt.ExtractUserId();
                // Names are unique per activity regardless of case: "Call client" conflicts with
                // "call CLIENT" but not with the same name in another activity.
                var exists = await dbContext.ActivityTasks.Where(query => query.ActivityId == Guid.Parse(dto.ActivityId) && query.Name.ToLower() == dto.Name.ToLower()).FirstOrDefaultAsync();
                if (exists != null)
                {
                    return new ResponseType { StatusCode = StatusCodes.Status409Conflict, Message = $"A task with the name '{dto.Name}' already exists within the same activity." };
                }
                var newTask = new ActivityTask
                {
                    Name = dto.Name,
                    IsChecked = dto.IsChecked,
                    ActivityId = Guid.Parse(dto.ActivityId)
                };

                dbContext.ActivityTasks.Add(newTask);
                await dbContext.SaveChangesAsync();
                // ActivityId was just set from a parsed Guid, so .Value has a value here.
                await _activityLogsRepo.CreateActivityLog(authUserId, newTask.ActivityId.Value, $"<div><div>Created new task</div><div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(newTask.Name)}</div></div>");
                return new ResponseType { StatusCode = StatusCodes.Status200OK, Message = $"Activity Task created successfully" };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Message = ex?.InnerException?.Message ?? ex?.Message };
            }
        }

        /// <summary>
        /// Returns 404 when no task has this id. The name used in the log comes from the entity
        /// still held in memory after removal.
        /// </summary>
        public async Task<ResponseType> DeleteTask(Guid Id)
        {
            try
            {
                var userTimezone = _jwt.ExtractTimezone();
                var authUserId = _jwt.ExtractUserId();
                var task = await dbContext.ActivityTasks.Where(x => x.Id == Id).FirstOrDefaultAsync();
                if (task == null)
                {
                    return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Message = "No such task found!" };
                }
                dbContext.ActivityTasks.Remove(task);
                await dbContext.SaveChangesAsync();
                await _activityLogsRepo.CreateActivityLog(authUserId, task.ActivityId.Value, $"<div><div>Deleted task</div><div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(task.Name)}</div></div>");
                return new ResponseType { StatusCode = StatusCodes.Status200OK, Message = $"Activity Task deleted successfully" };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Message = ex?.InnerException?.Message ?? ex?.Message };
            }
        }

        /// <summary>
        /// sortBy 2 orders newest first, and any other non-null value orders oldest first. Null
        /// keeps the newest-first order from the database query.
        /// </summary>
        public async Task<ResponseType> GetTasks(Guid activityId, string? search, int? sortBy, PaginationFilter paginationFilter)
        {
            ResponseType response = new ResponseType();
            try
            {
                // Paging reads this copy built through the PaginationFilter constructor, not the
                // instance passed in.
                PaginationFilter filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();
                // Loads all of the activity's tasks, so search, sort and paging below cost no
                // further queries.
                var tasks = await dbContext.ActivityTasks.AsNoTracking().Include(n => n.Activity).AsNoTracking().Where(x => x.ActivityId == activityId).OrderByDescending(x => x.CreatedAt).ToListAsync();
                tasks.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);
                var filteredTasks = tasks.Select(task => new
                {
                    task.Id,
                    task.Name,
                    task.IsChecked,
                    task.CreatedAt,
                    task.UpdatedAt,
                    task.FormattedCreatedAt,
                    task.FormattedUpdatedAt
                }).ToList();
                // The 404 depends only on the activity having no tasks at all. A search that
                // matches nothing still returns 200 with empty data.
                if (!filteredTasks.Any())
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "Tasks not found.";
                    return response;
                }
                if (!string.IsNullOrEmpty(search))
                {
                    var searchName = search.ToLower();
                    filteredTasks = filteredTasks.Where(t => t.Name.ToLower().Contains(searchName)).ToList();
                }
                if (sortBy != null)
                {
                    filteredTasks = sortBy == 2 ? filteredTasks.OrderByDescending(t => t.CreatedAt).ToList() : filteredTasks.OrderBy(t => t.CreatedAt).ToList();
                }
                // For example, 25 matches with size 10 on page 3 skip 20 and take 5. totalPages is
                // 3, and hasNextPage is false because 30 < 25 fails.
                var pagedData = filteredTasks
                    .Skip((filter.PageNumber - 1) * filter.PageSize)
                    .Take(filter.PageSize);
                // Counted after search and before paging, so the totals reflect matching tasks.
                var totalRecords = filteredTasks.Count;
                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Tasks fetched successfully.";
                response.Data = new
                {
                    hasNextPage = (filter.PageNumber * filter.PageSize) < totalRecords,
                    hasPreviousPage = filter.PageNumber > 1,
                    pageNumber = filter.PageNumber,
                    pageSize = filter.PageSize,
                    totalCount = totalRecords,
                    totalPages = (int)Math.Ceiling((double)totalRecords / filter.PageSize),
                    data = pagedData
                };
                return response;


            }
            catch (Exception ex)
            {
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Overwrites both Name and IsChecked from dto and stamps UpdatedAt in UTC. The reply
        /// wording depends only on the new IsChecked value.
        /// </summary>
        public async Task<ResponseType> UpdateTask(Guid Id, CreateActivityTaskDto dto)
        {
            try
            {
                var userTimezone = _jwt.ExtractTimezone();
                var authUserId = _jwt.ExtractUserId();
                var task = await dbContext.ActivityTasks.Where(x => x.Id == Id).FirstOrDefaultAsync();
                if (task == null)
                {
                    return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Message = "No such task found!" };
                }
                task.Name = dto.Name;
                task.IsChecked = dto.IsChecked;
                task.UpdatedAt = DateTime.UtcNow;
                // The task is already tracked from the query above, and Update marks it modified
                // before the save.
                dbContext.ActivityTasks.Update(task);
                await dbContext.SaveChangesAsync();
                await _activityLogsRepo.CreateActivityLog(authUserId, task.ActivityId.Value, $"<div><div>Updated task </div><div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(task.Name)}</div></div>");
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = dto.IsChecked ? "Task completed successfully" : "The task has been marked as incomplete."
                };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Message = ex?.InnerException?.Message ?? ex?.Message };
            }
        }
    }
}
