/*
 * Handles team management for authenticated users. That covers paged and unpaged team lists and
 * dropdown sources for teams, users and licenses. It also covers single-team lookups, team
 * creation, membership edits and deletions. Every action forwards its bound inputs to the team
 * repository and returns the resulting ResponseType with its StatusCode as the HTTP status. The
 * controller does no filtering, sorting or checks of its own beyond model binding.
 */
using obnora.DTO.Global.SettingDto.TeamDtos;
using obnora.DTO.Pagination;
using obnora.Repositories.GlobalModulesRepo.SettingsRepo;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.Settings
{
    [Authorize]
    [Route("api/teams")]
    [ApiController]
    public class TeamController : ControllerBase
    {
        private readonly ITeamRepo _repo;
        public TeamController(ITeamRepo iTeamRepo)
        {
            _repo = iTeamRepo;
        }

        /// <summary>
        /// This action shares its name with the paged overload below, and both are GETs. The
        /// distinct route template is what lets the router tell them apart.
        /// </summary>
        [HttpGet("get-teams-without-pagination")]
        public async Task<IActionResult> GetTeams()
        {
            ResponseType response = await _repo.GetTeams();
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Paging fields bind from the query. Name, order and sortBy are optional query strings
        /// forwarded as null when omitted, and how they filter or sort is left to the repository.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetTeams([FromQuery] PaginationFilter paginationFilter, string? Name, string? order, string? sortBy)
        {
            ResponseType response = await _repo.GetTeams(paginationFilter, Name, order, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("ddl")]
        public async Task<IActionResult> GetTeamsDdl()
        {
            ResponseType response = await _repo.GetGetTeamsDdl();
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("user-ddl")]
        public async Task<IActionResult> GetUsersDdl()
        {
            ResponseType response = await _repo.GetUsersDdl();
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("license-ddl")]
        public async Task<IActionResult> GetLicensesDdl()
        {
            ResponseType response = await _repo.GetLicensesDdl();
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("users")]
        public async Task<IActionResult> GetUserTeam()
        {
            ResponseType response = await _repo.GetUserTeam();
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Attribute routing ranks literal segments ahead of parameters. So GET api/teams/ddl,
        /// users, list, user-ddl or license-ddl reach their own actions instead of being parsed as
        /// an id here. Any other segment that is not a Guid gets a 400.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetTeam(Guid id)
        {
            ResponseType response = await _repo.GetTeam(id);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("GetTeams_Pipelines_Products_Deals/{id}")]
        public async Task<IActionResult> GetTeams_Pipelines_Products_Deals(Guid id)
        {
            ResponseType response = await _repo.GetTeam_pipelines_products_deals(id);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// [FromBody] makes the TeamDto come from the JSON body.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CreateTeam([FromBody] TeamDto teamDto)
        {
            ResponseType response = await _repo.CreateTeam(teamDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> EditUserTeam(Guid id, EditUserTeam dto)
        {
            ResponseType response = await _repo.EditUserTeam(id, dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// id comes from the route and TeamId from the query string, for example DELETE
        /// api/teams/{guid}?TeamId={guid}. Both go to the repository unchanged.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteTeam([FromRoute] Guid id, Guid TeamId)
        {
            ResponseType response = await _repo.DeleteTeam(id, TeamId);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Unlike DeleteTeam, both ids are read from the query string here. The literal user-team
        /// segment outranks the {id} template, so this path never reaches DeleteTeam.
        /// </summary>
        [HttpDelete("user-team")]
        public async Task<IActionResult> DeleteUserTeam(Guid id, Guid TeamId)
        {
            ResponseType response = await _repo.DeleteUserTeam(id, TeamId);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("list")]
        public async Task<IActionResult> GetUsersList()
        {
            ResponseType response = await _repo.GetUsersList();
            return StatusCode(response.StatusCode, response);
        }




    }
}
