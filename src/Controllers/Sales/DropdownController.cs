/*
 * Exposes one authenticated GET endpoint that passes dropdown data from the injected repository
 * straight to the caller.
 */
using obnora.Repositories.SalesRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales
{
    [ApiController]
    [Route("api/dropdown-data")]
    [Authorize]
    public class DropdownController : ControllerBase
    {
        private readonly IDropDownRepo _repo;

        public DropdownController(IDropDownRepo repo)
        {
            _repo = repo;
        }

        [HttpGet]
        public async Task<object> GetDropdownData()
        {
            var result = await _repo.GetDropdownData();
            // The repository result sets the HTTP status through its StatusCode and is also sent
            // whole as the body.
            return StatusCode(result.StatusCode, result);
        }

    }
}
