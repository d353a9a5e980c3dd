/*
 * Exposes password-recovery and email-verification endpoints under api/account. Each one passes
 * its input to the auth repository and replies with the HTTP status carried in the repository's
 * own result object.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using obnora.Services.AuthServices;
using obnora.DTO.Auth;
using obnora.Repositories;
using obnora.Utils.ResponseTypes;
namespace obnora.Controllers;
[ApiController]
[Route("api/account")]
public class AccountController : ControllerBase
{

    private readonly IAuthService _service;
    private readonly IAuthRepo _repo;

    public AccountController(IAuthService service, obnora.Repositories.IAuthRepo repo)
    {
        _service = service;
        _repo = repo;
    }

     /// <summary>
     /// [FromForm] makes this action read form fields; without it, ApiController would bind the DTO
     /// from a JSON body, as ResetPassword does.
     /// </summary>
     [HttpPost("forgot-password")]
    public async Task<dynamic> ForgotPassword([FromForm] ForgotPasswordDto forgotPasswordDto)
    {
        dynamic response = await _repo.ForgotPassword(forgotPasswordDto);
        return StatusCode(response.StatusCode, response);
    }

    [HttpPost("reset-password")]
    public async Task<dynamic> ResetPassword(ResetPasswordDto dto)
    {
        dynamic response = await _repo.ResetPassword(dto);
        return StatusCode(response.StatusCode, response);
    }


    /// <summary>
    /// Requires an authenticated caller, and the action passes no arguments to the repository.
    /// </summary>
    [Authorize]
    [HttpPut("verify-email")]
    public async Task<dynamic> VerifyAccount()
    {
        dynamic response = await _repo.VerifyAccount();
        return StatusCode(response.StatusCode, response);
    }

}
