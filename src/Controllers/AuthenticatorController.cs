/*
 * Manages the caller's authenticator key by reading it, setting it from a request and removing it,
 * each through the authenticator service. The result's StatusCode is used as the HTTP status. The
 * class-level Authorize covers all three actions.
 */
using Microsoft.AspNetCore.Mvc;
using obnora.DTO;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using obnora.Services;

namespace obnora.Controllers;

[Route("api/authenticator")]
[ApiController]
[Authorize]
public class AuthenticatorController : ControllerBase
{
    private readonly IAuthenticatorInterface _service;
    public AuthenticatorController(IAuthenticatorInterface service) 
    {
       _service = service;
    }

    [HttpGet("auth-token")]
    public async Task<dynamic> GetCodeAsync()
    {
        var response = await _service.GetAuthenticatorKeyAsync();
        return StatusCode(response.StatusCode, response);
    }

    [HttpPost("set-auth-token")]
    public async Task<dynamic> CreateCodeAsync(CreateAuthTokenRequest request)
    {
        var response = await _service.AddAuthenticatorAsync(request);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// Removal is mapped to GET, so any authenticated GET to this route performs it.
    /// </summary>
    [HttpGet("remove-auth-token")]
    public async Task<dynamic> RemoveAuthenticatorAsync()
    {
        var response = await _service.RemoveAuthenticatorAsync();
        return StatusCode(response.StatusCode, response);
    }
}
