/*
 * Provides authenticated endpoints to list and create roles, edit and delete them, and read
 * application modules and role permissions. Each action forwards its inputs to the role
 * repository. The ResponseType that comes back is returned as the body, with its StatusCode as the
 * HTTP status. The plain listing and the ddl, modules and permissions lists take no id and differ
 * only in which repository method they call.
 */
using obnora.DTO.Global.SettingDto.RoleDtos;
using obnora.Repositories.GlobalModulesRepo.SettingsRepo;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.Settings
{
    [Authorize]
    [Route("api/roles")]
    [ApiController]
    public class RoleController : ControllerBase
    {
        private readonly IRoleRepo _roleRepository;
        public RoleController(IRoleRepo roleRepository)
        {
            _roleRepository = roleRepository;
        }

        [HttpGet]
        public async Task<IActionResult> GetRoles()
        {
            ResponseType response = await _roleRepository.GetRoles();
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("ddl")]
        public async Task<IActionResult> GetRolesDdl()
        {
            ResponseType response = await _roleRepository.GetRolesDdl();
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("modules")]
        public async Task<IActionResult> GetAppModule()
        {
            ResponseType response = await _roleRepository.GetAppModule();
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Search binds from the query string and reaches the repository as null when the client
        /// leaves it out.
        /// </summary>
        [HttpGet("permissions")]
        public async Task<IActionResult> Getrolepermission(string? Search)
        {
            ResponseType response = await _roleRepository.GetRolePermission(Search);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// RoleDto has no binding attribute, so [ApiController] reads it from the JSON request
        /// body.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AddRole(RoleDto roleDto)
        {
            ResponseType response = await _roleRepository.AddRole(roleDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> EditRole(EditRoleDto roleDto)
        {
            ResponseType response = await _roleRepository.EditRole(roleDto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// This lists one role's permissions, addressed as permission/{id}. A value that is not a
        /// Guid yields an automatic 400 and never reaches the repository.
        /// </summary>
        [HttpGet("permission/{id}")]
        public async Task<IActionResult> GetRolePermissionById(Guid id)
        {
            ResponseType response = await _roleRepository.GetRolePermissionById(id);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// [FromRoute] pins the id to the URL segment, so a query-string id is ignored.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteRole([FromRoute] Guid id)
        {
            ResponseType response = await _roleRepository.DeleteRole(id);
            return StatusCode(response.StatusCode, response);
        }
    }
}
