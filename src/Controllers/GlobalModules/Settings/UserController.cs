/*
 * Handles user administration for authenticated callers: listing, editing, status changes,
 * deletion, invitation and profile reads. It also has two anonymous endpoints for token
 * verification and editor image upload. Most actions forward to the user repository and mirror its
 * ResponseType as both body and HTTP status. The image upload is the exception: it reshapes the
 * result into an errno object that carries url and attachmentId on success or a message title on
 * failure.
 */
using System.Dynamic;
using obnora.DTO;
using obnora.DTO.Global.SettingDto.User;
using obnora.DTO.Pagination;
using obnora.Repositories.GlobalModulesRepo.SettingsRepo;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.Settings
{
    [Authorize]
    [Route("api/users")]
    [ApiController]
    public class UserController : ControllerBase
    {

        private readonly IUserRepo _userRepo;
        public UserController(IUserRepo userRepo)
        {
            _userRepo = userRepo;
        }

        [HttpGet("get-user-without-pagination")]
        public async Task<IActionResult> GetUsers()
        {
            ResponseType response = await _userRepo.GetUsers();
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// status is a UserStatus enum bound from the query string alongside the paging fields.
        /// Name, order and sortBy are optional and forwarded as null when missing.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetUsers([FromQuery] PaginationFilter filter, UserStatus status, string? Name, string? order, string? sortBy)
        {
            ResponseType response = await _userRepo.GetUsers(filter, status, Name, order, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// DeleteUserDto is read from the body of the DELETE request, so clients must send a JSON
        /// body as well as the id in the path.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteUser(Guid id, [FromBody] DeleteUserDto dto)
        {
            ResponseType response = await _userRepo.DeleteUser(id, dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> EditUser(Guid id, UserDto dto)
        {
            ResponseType response = await _userRepo.EditUser(id, dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The user id comes from the path and the new UserStatus from the query string.
        /// </summary>
        [HttpPut("update-status/{id}")]
        public async Task<IActionResult> UpdateUserStatus(Guid id, UserStatus status)
        {
            ResponseType response = await _userRepo.UpdateUserStatus(id, status);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("add-user")]
        public async Task<object> AddUser([FromBody] AddUserDto dto)
        {
            ResponseType response = await _userRepo.AddUser(dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("GetTeamsByUserId/{id}")]
        public async Task<IActionResult> GetTeamsByUserId(Guid id)
        {
            ResponseType response = await _userRepo.GetTeamByUserId(id);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("reinvite-user/{id}")]
        public async Task<IActionResult> ReInviteUser(Guid id)
        {
            ResponseType response = await _userRepo.ReInviteUser(id);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// [AllowAnonymous] overrides the class-level [Authorize], so this endpoint and
        /// upload-image accept requests with no signed-in user.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("verify/token")]
        public async Task<object> VerifyUserToken(VerifyUserDto verifyUserDto)
        {
            dynamic response = new ExpandoObject();
            ResponseType resType = await _userRepo.VerifyUserToken(verifyUserDto);
            response = resType;
            // response is declared dynamic, so this StatusCode call and its StatusCode property
            // are resolved at runtime against the ResponseType assigned just above.
            return StatusCode(response.StatusCode, response);
        }

        [AllowAnonymous]
        [HttpPost("upload-image")]
        public async Task<object> UploadImageAsync(EditorImageUploadRequest dto)
        {
            ResponseType result = await _userRepo.UploadImageAsync(dto);
            // Only an exact 200 counts as success. In that case the client gets 200 with errno 1,
            // the uploaded file's name as url, and the repository's Data as attachmentId. Any
            // other code, such as 400 or even 201, is returned as is with errno 0 and a fixed
            // failure title, and the repository's own message is not included.
            return result.StatusCode == 200
                ? Ok(new
                {
                    errno = 1,                     // 成功固定给 1
                    url = dto.Upload.FileName,
                    attachmentId = result.Data
                })
                : StatusCode(result.StatusCode, new
                {
                    errno = 0,
                    message = new { title = "Upload failed" }
                });
        }


        /// <summary>
        /// The controller passes nothing that identifies the user, so which profile is returned is
        /// settled inside the repository call.
        /// </summary>
        [HttpGet("user/profile")]
        public async Task<object> UserProfile()
        {
            ResponseType response = await _userRepo.UserProfile();
            return StatusCode(response.StatusCode, response);
        }





    }
}
