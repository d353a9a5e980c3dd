/*
 * Handles notes attached to sales activities through IActivityNotesRepo: adding, editing, listing
 * the notes of one activity and deleting. Each action makes one repository call and answers with
 * the status code that the repository placed in its response.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Repositories.SalesRepo.ActivitiesRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Activities
{
    [Route("api/activity/note")]
    [ApiController]
    [Authorize]
    public class ActivityNotesController : ControllerBase
    {
        private readonly IActivityNotesRepo _activityNotesRepo;

        public ActivityNotesController(IActivityNotesRepo _activityNotesRepo)
        {
            this._activityNotesRepo = _activityNotesRepo;
        }

        [HttpPost]
        public async Task<Object> AddNote([FromBody] AddActivityNoteDto dto)
        {
            var response = await _activityNotesRepo.AddNotes(dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Id is the note's own id, taken from the route, and the body carries the new content as
        /// an UpdateActivityNoteDto.
        /// </summary>
        [HttpPut("{Id}")]
        public async Task<Object> EditNote([FromRoute] Guid Id, [FromBody] UpdateActivityNoteDto dto)
        {
            var response = await _activityNotesRepo.UpdateNotes(Id, dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// This route value is an activity id, not a note id. GET api/activity/note/{activityId}
        /// therefore lists one activity's notes, while PUT and DELETE on the same path shape act on
        /// a single note. search and sortBy are optional query values passed through unchanged, and
        /// sortBy is an integer code.
        /// </summary>
        [HttpGet("{activityId}")]
        public async Task<Object> GetNotes([FromRoute] Guid activityId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var response = await _activityNotesRepo.GetNotes(activityId, paginationFilter, search, sortBy);

            return StatusCode(response.StatusCode, response);
        }

        [HttpDelete("{Id}")]
        public async Task<Object> DeleteNote([FromRoute] Guid Id)
        {
            // The route Id is a note id, matching the PUT action rather than the GET.
            var response = await _activityNotesRepo.DeleteNotes(Id);
            return StatusCode(response.StatusCode, response);
        }

    }
}
