/*
 * Handles registration, login, Google sign-in, email and phone OTP checks, and logout under
 * api/auth. Register goes through the auth service, and every other action except Logout hands its
 * input to the auth repository and echoes the result's StatusCode as the HTTP status. Because
 * results are dynamic, a result with no StatusCode member fails at run time rather than at compile
 * time. Logout writes the bearer token to the BlacklistedTokens table itself.
 */
using Microsoft.AspNetCore.Mvc;
using obnora.DTO.Auth;
using obnora.Services.AuthServices;
using obnora.DTO;
using obnora.Utils.ResponseTypes;
using obnora.Repositories;
using Microsoft.AspNetCore.Authorization;
namespace obnora.Controllers;

[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    private readonly IAuthService _service;
    private readonly IAuthRepo _repo;

    public AuthController(IAuthService service, IAuthRepo repo)
    {
        _service = service;
        _repo = repo;
    }

    [HttpPost("register")]
    public async Task<dynamic> Register(RegisterDto dto)
    { 
        dynamic response = await _service.Register(dto);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// Under ApiController, plain string parameters such as email are bound from the query string,
    /// not from the body.
    /// </summary>
    [HttpPost("email-verification")]
    public async Task<dynamic> EnableTwoFactorEmailAuthentication(string email)
    {
        dynamic response = await _repo.EnableTwoFactorEmailAuthentication(email);
        return StatusCode(response.StatusCode, response);
    }

    [Authorize]
    [HttpPost("phone-verification")]
    public async Task<dynamic> PhoneVerification(string phone)
    {
        dynamic response = await _repo.PhoneVerification(phone);
        return StatusCode(response.StatusCode, response);
    }

    [Authorize]
    [HttpPost("verify-phoneotp")]
    public async Task<dynamic> VerifyPhoneOtp(string phoneotp)
    {
        dynamic response = await _repo.VerifyPhoneOtp(phoneotp);
        return StatusCode(response.StatusCode, response);
    }

    [Authorize]
    [HttpPost("verify-emailotp")]
    public async Task<dynamic> VerifyEmailOtp(string emailotp, bool IsEmailEnable)
    {
        dynamic response = await _repo.VerifyEmailOtp(emailotp, IsEmailEnable);
        return StatusCode(response.StatusCode, response);
    }

    [HttpPost("login")]
    public async Task<dynamic> Login(LoginDto dto)
    {
        dynamic response = await _repo.Login(dto);
        return StatusCode(response.StatusCode, response);
    }

    [Authorize]
    [HttpPost("me")]
    public async Task<dynamic> Me()
    { 
        dynamic response = await _repo.Me();
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// userId is taken from the query string and is separate from the caller identity carried in
    /// the token.
    /// </summary>
    [Authorize]
    [HttpPut("update-new-user")]
    public async Task<dynamic> UpdateNewUser(Guid userId)
    {
        dynamic response = await _repo.UpdateNewUser(userId);
        return StatusCode(response.StatusCode, response);
    }

    [Authorize]
    [HttpPost("logout")]
    public dynamic Logout()
    { 
        // The token is blacklisted (table and cache), as the JWT check in Program.cs reads it.
        var token = Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        // The context is resolved from the request's services rather than injected, and
        // GetRequiredService throws if it is not registered.
        var db = HttpContext.RequestServices.GetRequiredService<obnora.Configurations.DatabaseContext>();
        // Stores the token with "Bearer " removed, and uses the NameIdentifier claim as UserId, or
        // an empty string when that claim is missing. Replace removes every occurrence of the
        // text, not only a leading one.
        db.BlacklistedTokens.Add(new obnora.Models.BlacklistedToken { TokenId = token, UserId = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "" });
        db.SaveChanges();
        ResponseType response = new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Logout successfully."
                };
        
        // Returning a plain object yields HTTP 200, which matches the StatusCode set in the body.
        return response;
    }
    [HttpPost("google/register")]
    public async Task<dynamic> VerifyGoogleToken(string idToken)
    {
        dynamic response = new System.Dynamic.ExpandoObject();
        response = await _repo.RegisterWithGoogle(idToken);

        return StatusCode(response.StatusCode, response);
    }
}
