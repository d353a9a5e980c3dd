using obnora.DTO;
using obnora.DTO.Auth;
using obnora.Repositories;
using obnora.Utils.TokenClaims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller unless it opts out with AllowAnonymous. Action
    /// routes are appended to api/profile, e.g. api/profile/2fa/verify-complete.
    /// </summary>
    [ApiController]
    [Route("api/profile")]
    [Authorize]
    public class ProfileController : ControllerBase
    {
        private readonly IProfileRepo _profileRepo;
        /// <summary>
        /// Used only by VerifyMfaComplete, the one action that resolves the caller's id itself.
        /// </summary>
        private readonly IJwtToken _jwtToken;

        public ProfileController(IProfileRepo profileRepo, IJwtToken jwtToken)
        {
            _profileRepo = profileRepo;
            _jwtToken = jwtToken;
        }

        /// <summary>
        /// The ObjectResult from StatusCode is returned as object, but MVC still runs it as an
        /// action result at runtime.
        /// </summary>
        [HttpGet]
        public async Task<object> GetProfile()
        {
            var result = await _profileRepo.GetProfile();
            // The repository result's StatusCode becomes the HTTP status and the whole result is
            // the body, so the two always agree. Every action here follows this pattern.
            return StatusCode(result.StatusCode, result);
        }

        [HttpPut("update-profile")]
        public async Task<object> UpdateProfile(UpdateProfileDto updateProfileDto)
        {
            var result = await _profileRepo.UpdateProfile(updateProfileDto);
            return StatusCode(result.StatusCode, result);
        }


        // Activate Users Account
        [HttpPut("activate-account")]
        [AllowAnonymous]
        public async Task<object> ActivateAccount()
        {
            // AllowAnonymous overrides the class-level Authorize, so this can run with no
            // signed-in user.
            var result = await _profileRepo.ActivateAccount();
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("profile-verify-pass")]
        public async Task<object> PrfVerifyPasswordAsync(ProfileEmailPasswordUpdateDto dto)
        {
            var result = await _profileRepo.PrfVerifyPasswordAsync(dto);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Toggle enforced MFA for an individual user
        /// </summary>
        /// <param name="request">Toggle MFA request</param>
        /// <returns>Response indicating success or failure</returns>
        [HttpPost("toggle-enforced-mfa")]
        public async Task<object> ToggleEnforcedMfaAsync(ToggleMfaRequest request)
        {
            var result = await _profileRepo.ToggleEnforcedMfa(request);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Enable MFA for current user (requires OTP verification)
        /// </summary>
        /// <param name="request">Enable MFA request with OTP code</param>
        /// <returns>Response indicating success or failure</returns>
        [HttpPost("enable-mfa")]
        public async Task<object> EnableMfa([FromBody] obnora.DTO.Mfa.EnableDisableMfaRequest request)
        {
            // Enable and disable take the same request type, so only the route decides which
            // operation runs.
            var result = await _profileRepo.EnableMfa(request);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Disable MFA for current user (requires MFA code verification)
        /// </summary>
        /// <param name="request">Disable MFA request with MFA code</param>
        /// <returns>Response indicating success or failure</returns>
        [HttpPost("disable-mfa")]
        public async Task<object> DisableMfa([FromBody] obnora.DTO.Mfa.EnableDisableMfaRequest request)
        {
            var result = await _profileRepo.DisableMfa(request);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Update 2FA enabled status for current user (enable/disable MFA)
        /// </summary>
        /// <param name="request">Update 2FA enabled request</param>
        /// <returns>Response indicating success or failure</returns>
        [HttpPut("update-2fa-enabled")]
        public async Task<object> Update2FaEnabled([FromBody] obnora.DTO.Mfa.Update2FaEnabledRequest request)
        {
            var result = await _profileRepo.Update2FaEnabledAsync(request);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Configure MFA session timeout for current user
        /// </summary>
        /// <param name="request">Configure MFA session request</param>
        /// <returns>Response indicating success or failure</returns>
        [HttpPost("configure-mfa-session")]
        public async Task<object> ConfigureMfaSessionAsync(ConfigureMfaSessionRequest request)
        {
            var result = await _profileRepo.ConfigureMfaSessionAsync(request);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Configure Logout session timeout for current user
        /// </summary>
        /// <param name="request">Configure Logout session request</param>
        /// <returns>Response indicating success or failure</returns>
        [HttpPost("configure-logout-session")]
        public async Task<object> ConfigureLogoutSessionAsync(ConfigureLogoutSessionRequest request)
        {
            var result = await _profileRepo.ConfigureLogoutSessionAsync(request);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("profile-otp-code-confirmation")]
        public async Task<object> PrfOtpCodeAsync(ProfileEmailOtpUpdateDto dto)
        {
            var result = await _profileRepo.PrfVerifyOtpCodeAsync(dto);
            return StatusCode(result.StatusCode, result);
        }
        [HttpPost("add-profile-email")]
        public async Task<object> PrfEmailAsync(ProfileEmailUpdateDto dto)
        {
            var result = await _profileRepo.PrfEmailAsync(dto);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("new-otp-code-confirmation")]
        public async Task<object> PrfVerifyNewOtpCodeAsync(ProfileUpdateDto dto)
        {
            var result = await _profileRepo.PrfVerifyNewOtpCodeAsync(dto);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Unlike the other actions, the user id is taken from the token here and passed to the
        /// repository.
        /// </summary>
        [HttpPost("2fa/verify-complete")]
        public async Task<object> VerifyMfaComplete()
        {
            var userId = _jwtToken.ExtractUserId();
            // Guid.Empty means no usable id was extracted. The request is rejected with 401 before
            // the repository is called, using the same response shape as repository results.
            if (userId == Guid.Empty)
            {
                return StatusCode(401, new Utils.ResponseTypes.ResponseType { StatusCode = 401, Message = "Unauthorized" });
            }

            var result = await _profileRepo.VerifyMfaCompleteAsync(userId);
            return StatusCode(result.StatusCode, result);
        }

    }
}
