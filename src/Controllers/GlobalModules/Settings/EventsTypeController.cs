/*
 * Maps create, paged read, update and delete requests for event types onto the IEventsType
 * repository, making one call per action. Each action turns the result into an HTTP response using
 * the StatusCode carried inside it. The class derives from Controller rather than ControllerBase,
 * but it only uses StatusCode from it.
 */
using obnora.DTO.Global.SettingDto.EventsTypeDtos;
using obnora.Repositories.GlobalModulesRepo.SettingsRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.Settings
{
    [ApiController]
    [Route("api/event-types")]
    [Authorize]
    public class EventsTypeController : Controller
    {
        private readonly IEventsType _repo;
        public EventsTypeController(IEventsType repo)
        {
            _repo = repo;
        }

        [HttpPost]
        public async Task<object> AddEventType(EventTypeDto eventDto)
        {
            var response = await _repo.AddEventType(eventDto);
            return this.StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// page and pageSize come from the query string and default to 1 and 10, so a bare GET asks
        /// the repository for page 1 with 10 items.
        /// </summary>
        [HttpGet]
        public async Task<object> GetEventType(int page = 1, int pageSize = 10)
        {
            var response = await _repo.GetEventType(page, pageSize);
            return this.StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Id is bound from the route segment, and [ApiController] reads the DTO from the request
        /// body.
        /// </summary>
        [HttpPut("{Id}")]
        public async Task<object> UpdateEventType(UpdateEventTypeDto eventDto, Guid Id)
        {
            var response = await _repo.UpdateEventType(eventDto, Id);
            return this.StatusCode(response.StatusCode, response);
        }

        [HttpDelete("{Id}")]
        public async Task<object> DeleteEventType(Guid Id)
        {
            var response = await _repo.DeleteEventType(Id);
            return this.StatusCode(response.StatusCode, response);
        }
    }
}
