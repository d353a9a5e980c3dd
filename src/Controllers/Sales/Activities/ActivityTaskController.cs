/*
 * Manages tasks attached to sales activities through IActivityTaskRepo with the same four
 * operations as the notes controller: add, edit, list per activity and delete. Each result is
 * relayed with the status code carried in the repository response.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Repositories.SalesRepo.ActivitiesRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Activities
{
    [Route("api/activity/task")]
    [ApiController]
    [Authorize]
    public class ActivityTaskController : ControllerBase
    {
        private readonly IActivityTaskRepo _activityTaskRepo;

        public ActivityTaskController(IActivityTaskRepo activityTaskRepo)
        {
            this._activityTaskRepo = activityTaskRepo;
        }

        [HttpPost]
        public async Task<Object> AddTask([FromBody] CreateActivityTaskDto dto)
        {
            var response = await _activityTaskRepo.AddTask(dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Updates reuse CreateActivityTaskDto, so an edit posts the same shape as a creation, with
        /// the task chosen by the route Id.
        /// </summary>
        [HttpPut("{Id}")]
        public async Task<Object> EditTask([FromRoute] Guid Id, [FromBody] CreateActivityTaskDto dto)
        {
            var response = await _activityTaskRepo.UpdateTask(Id, dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// As with notes, the route value here is an activity id, while PUT and DELETE take a task
        /// id on the same path shape.
        /// </summary>
        [HttpGet("{activityId}")]
        public async Task<Object> GetTasks([FromRoute] Guid activityId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            // This repository takes search and sortBy before the paging filter, the reverse of
            // GetNotes in the notes repository, so keep this argument order when changing either
            // side.
            var response = await _activityTaskRepo.GetTasks(activityId, search, sortBy, paginationFilter);

            return StatusCode(response.StatusCode, response);
        }

        [HttpDelete("{Id}")]
        public async Task<Object> DeleteTask([FromRoute] Guid Id)
        {
            // Removes one task by its own id, taken from the route.
            var response = await _activityTaskRepo.DeleteTask(Id);
            return StatusCode(response.StatusCode, response);
        }

    }
}
