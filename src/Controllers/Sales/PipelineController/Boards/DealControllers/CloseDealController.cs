/*
 * Closes a pipeline deal through an authenticated POST. The route's deal id is copied into the
 * request body, invalid input gets a 400, and the deal repository does the work and supplies both
 * the status code and the reply body.
 */
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.PipelineController.Boards.DealControllers;

[Route("api/Pipeline/Board")]
[ApiController]
[Authorize]
public class CloseDealController: RouteConfig
{

    private readonly IDealRepo _dealRepo;

    public CloseDealController(IDealRepo dealRepo)
    {
        _dealRepo = dealRepo;
    }
    [HttpPost("{dealId}/Close")]
    public async Task<IActionResult> CloseDeal(
        [FromRoute] Guid dealId,
        [FromBody] CloseDealRequestDto dto
    )
    {
        // The route value overwrites any DealId sent in the body.
        dto.DealId = dealId;
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }
        ResponseType response = await _dealRepo.CloseDeal(dto);
        // A repository response carrying 404 is sent back as an HTTP 404 with that same object as
        // its body.
        return StatusCode(response.StatusCode, response);
    }
}
