/*
 * Reads and updates ticket notification settings for authenticated users. Both actions pass the
 * request to the ticket notification repository and return its ResponseType with the matching HTTP
 * status. They are typed as object but still return the StatusCode action result.
 */
using obnora.DTO.Global.SettingDto.General;
using obnora.Repositories.GlobalModulesRepo.SettingsRepo;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.Settings
{
    [Authorize]
    [Route("api/ticket-notification")]
    [ApiController]
    public class TicketNotificationController : ControllerBase
    {
        private readonly ITicketNotificationRepo _ticketNotificationRepo;
        public TicketNotificationController(ITicketNotificationRepo ticketNotificationRepo)
        {
            _ticketNotificationRepo = ticketNotificationRepo;
        }

        [HttpGet]
        public async Task<object> Get()
        {
            ResponseType response = await _ticketNotificationRepo.Get();
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// TicketNotificationDto has no binding attribute, so [ApiController] reads it from the
        /// request body, and only the DTO is handed to the repository.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<object> Update(TicketNotificationDto dto, string id)
        {
            ResponseType response = await _ticketNotificationRepo.Update(dto);
            return StatusCode(response.StatusCode, response);
        }

    }
}
