/*
 * Offers one authenticated search endpoint that forwards an optional term and a filter to the
 * search repository and returns the result with its own status code.
 */
using obnora.Repositories;
using obnora.Utils.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace obnora.Controllers;

[ApiController]
[Route("api/search")]
public class GlobalSearchController : ControllerBase
{
    private IGlobalSearchRepo _searchRepo;

    public GlobalSearchController(IGlobalSearchRepo searchRepo)
    {
        _searchRepo = searchRepo;
    }

    [Authorize]
    [HttpGet]
    public async Task<dynamic> Search(string? searchTerm, GlobalSearchFilter filter)
    {
        var resp = await _searchRepo.SearchAsync(searchTerm, filter);
        return StatusCode(resp.StatusCode, resp);
    }
}
