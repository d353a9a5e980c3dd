/*
 * Serves the general settings through a GET and a PUT under api/general-settings. Both forward to
 * IGeneralRepo and reply with the status code that the repository reports inside its response.
 */
using obnora.DTO.Global.SettingDto.General;
using obnora.DTO.Pagination;
using obnora.Repositories.GlobalModulesRepo.SettingsRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.Settings
{
    [Authorize]
    [ApiController]
    [Route("api/general-settings")]
    public class GeneralController : ControllerBase
    {
        private readonly IGeneralRepo _generalRepo;
        public GeneralController(IGeneralRepo generalRepo)
        {
            _generalRepo = generalRepo;
        }

        [HttpGet]
        public async Task<object> Get()
        {
            // The GET takes no arguments, so choosing which settings to return is left entirely to
            // the repository.
            var response = await _generalRepo.Get();
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut("{id}")]
        public async Task<object> Update(UpdateGeneralSettingsDto dto, string id)
        {
            var response = await _generalRepo.Update(dto);
            return StatusCode(response.StatusCode, response);
        }
    }
}
