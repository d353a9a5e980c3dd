using obnora.DTO.Otp;
using obnora.Services.OtpServices;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class OTPController : ControllerBase
    {

        private readonly IOtpManagerService _service;
        public OTPController(IOtpManagerService service)
        {
            _service = service;
        }

        /// <summary>
        /// Sends an OTP to the specified mode (email or phone).
        /// </summary>
        /// <param name="request">The request containing the mode and necessary parameters.</param>
        /// <returns>Returns the result of the OTP sending operation.</returns>
        [HttpPost("send-otp")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(ResponseType), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ResponseType), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ResponseType), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ResponseType), StatusCodes.Status500InternalServerError)]
        public async Task<dynamic> SendOtpAsync(SendOtpRequest request)
        {
            if (request == null)
            {
                return BadRequest(new ResponseType
                {
                    StatusCode = StatusCodes.Status400BadRequest,
                    Message = "Request cannot be null."
                });
            }

            var response = await _service.SendOtpAsync(request);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Verifies an OTP based on the specified mode.
        /// </summary>
        /// <param name="request">The request containing the mode and OTP.</param>
        /// <returns>Returns the result of the OTP verification operation.</returns>
        [HttpPost("verify-otp")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(ResponseType), StatusCodes.Status202Accepted)]
        [ProducesResponseType(typeof(ResponseType), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ResponseType), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ResponseType), StatusCodes.Status500InternalServerError)]
        public async Task<dynamic> VerifyOtp(VerifyOtpRequest request)
        {
            if (request == null)
            {
                return BadRequest(new ResponseType()
                {
                    StatusCode = StatusCodes.Status400BadRequest,
                    Message = "Request cannot be null."
                });
            }

            var response = await _service.VerifyOtpAsync(request);
            return StatusCode(response.StatusCode, response);
        }
    }
}
