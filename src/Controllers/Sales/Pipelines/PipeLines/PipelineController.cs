/*
 * Exposes authenticated HTTP endpoints under api/pipelines for managing pipelines and their
 * boards. Pipelines can be listed, viewed in detail, created, updated, pinned, reordered, cloned
 * and deleted, and boards can be updated, deleted, cloned and repositioned. It also serves
 * activity counts and dropdown lists. Each action forwards its bound values to the injected
 * pipeline repository, and most results are wrapped with StatusCode(response.StatusCode, response)
 * so the repository sets the HTTP status. GetPipeline returns the typed repository response
 * directly, and UpdateBoardPosition turns a 204 into an empty NoContent result.
 */
using obnora.Utils.Enums;
using static obnora.Utils.Enums.Pipelines;
using Microsoft.AspNetCore.Authorization;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.DTO.Pagination;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Mvc;
namespace obnora.Controllers.Sales.Pipelines;

[ApiController]
[Route("api/pipelines")]
[Authorize]
public class PipelineController : ControllerBase
{
    private readonly IPipelineRepo _repo;

    public PipelineController(IPipelineRepo pipelineRepo)
    {

        _repo = pipelineRepo;
    }


    [HttpGet]
    public async Task<IActionResult> GetPipelines()
    {
        var response = await _repo.GetPipelines();
        return StatusCode(response.StatusCode, response);
    }

    [HttpPut("update-board")]
    public async Task<dynamic> UpdateBoard(DTO.Sales.PipelineDto.BoardsDto.Request.UpdateBoardDto dto)
    {
        var response = await _repo.UpdateBoard(dto);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// The :guid constraint makes a non-GUID segment fail route matching, so the request gets a 404
    /// instead of reaching the action.
    /// </summary>
    [HttpGet("pipeline-details/{pipelineId:guid}")]
    public async Task<IActionResult> GetPipelineDetails(Guid pipelineId)
    {
        var response = await _repo.GetPipelineDetails(pipelineId);
        return StatusCode(response.StatusCode, response);
    }
    /// <summary>
    /// All three inputs come from the query string. moveToBoardId is a string and, like ReasonId,
    /// may be omitted and passed on as null.
    /// </summary>
    [HttpDelete("board-delete")]
    public async Task<dynamic> DeleteBoard(Guid deleteBoardId, string? moveToBoardId, Guid? ReasonId)
    {
        // The DTO is assembled by hand from those query values before a single repository call.
        DTO.Sales.PipelineDto.BoardsDto.Request.DeleteBoardDto dto = new DTO.Sales.PipelineDto.BoardsDto.Request.DeleteBoardDto();
        dto.deleteBoardId = deleteBoardId;
        dto.moveToBoardId = moveToBoardId;
        dto.ReasonId = ReasonId;

        var response = await _repo.DeleteBoard(dto);
        return StatusCode(response.StatusCode, response);
    }

    [HttpPost("board-clone")]
    public async Task<dynamic> CloneBoard(DTO.Sales.PipelineDto.BoardsDto.Request.CloneBoardDto dto)
    {
        var response = await _repo.CloneBoard(dto);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// Only GUID route values match here. Omitted query values fall back to "grid", "all" and
    /// DealFilterBy.All, while workMode and pipelineDealSearchFilterBy take their enum default. The
    /// repository takes these arguments in a different order than this signature, so check both
    /// when adding one. Because the response is returned directly, it goes out with HTTP 200 and
    /// carries its own StatusCode only in the body.
    /// </summary>
    [HttpGet("{pipelineId:guid}")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [ProducesResponseType(typeof(DynamicResponseType<DTO.Sales.PipelineDto.PiplelineDisplayTypeResponse>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(DynamicResponseType<dynamic>
        ), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(DynamicResponseType<dynamic>), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(DynamicResponseType<dynamic>), StatusCodes.Status404NotFound)]
    public async Task<obnora.Utils.ResponseTypes.DynamicResponseType<DTO.Sales.PipelineDto.PiplelineDisplayTypeResponse>> GetPipeline([FromQuery] PaginationFilter paginationFilter, [FromRoute] Guid pipelineId, WorkModes workMode, string? searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy, string displayType = "grid", string activityType = "all", DealFilterBy? filter = DealFilterBy.All)
    {

        var response = await _repo.GetPipeline(paginationFilter, pipelineId, workMode, displayType, activityType, filter, searchQuery, pipelineDealSearchFilterBy);
        return response;
    }

    /// <summary>
    /// filter is optional and reaches the repository as null when omitted.
    /// </summary>
    [HttpGet("get-activities-count/{pipelineId}")]
    public async Task<IActionResult> GetActivitiesCountAsync(Guid pipelineId, DealFilterBy? filter)
    {
        var response = await _repo.GetActivitiesCountAsync(pipelineId, filter);
        return StatusCode(response.StatusCode, response);
    }
    /// <summary>
    /// pipelineId comes from the route, while filter, searchQuery and the search-field selector
    /// come from the query string.
    /// </summary>
    [HttpGet("get-pipeline-activities-count/{pipelineId}")]
    public async Task<IActionResult> GetPipelineActivitiesCountAsync(Guid pipelineId, PipelineDealFilterBy? filter, string? searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy)
    {
        var response = await _repo.GetPipelineActivitiesCountAsync(pipelineId, filter, searchQuery, pipelineDealSearchFilterBy);
        return StatusCode(response.StatusCode, response);
    }
    /// <summary>
    /// The new board positions arrive in the JSON body, and the pipeline id comes from the route.
    /// </summary>
    [HttpPut("{pipelineId:guid}/board-positions")]
    [Consumes("application/json")] // swagger hint: this endpoint expects JSON
    [Produces("application/json")]
    [ProducesResponseType(typeof(DynamicResponseType<dynamic>), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(DynamicResponseType<dynamic>), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(DynamicResponseType<dynamic>), StatusCodes.Status500InternalServerError)]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> UpdateBoardPosition(
        [FromRoute] Guid pipelineId,
        DTO.Sales.PipelineDto.BoardsDto.Request.UpdatePipelineBoardPositionRequestDto updatePipelineBoardPositionRequestDto
    )
    {
        var response = await _repo.UpdateBoardPosition(pipelineId, updatePipelineBoardPositionRequestDto);

        // A 204 must carry no body, so that status is answered with a bare NoContent. Any other
        // code, such as a 409 from the repository, is returned with the full response object.
        return response.StatusCode != StatusCodes.Status204NoContent
            ? StatusCode(response.StatusCode, response)
            : NoContent();
    }


    [HttpPost]
    public async Task<IActionResult> CreatePipeline([FromBody] DTO.Sales.PipelineDto.PipelineCreateDto pipelineDto)
    {
        var response = await _repo.CreatePipeline(pipelineDto);
        return StatusCode(response.StatusCode, response);
    }


    /// <summary>
    /// Literal PUT routes in this controller, such as update-board and edit-pin, take precedence
    /// over this {id} template, so those paths never reach this action.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> UpdatePipeline2(DTO.Sales.PipelineDto.UpdatePipelineDto updatePipelineDto)
    {
        var response = await _repo.UpdatePipeline(updatePipelineDto);
        return StatusCode(response.StatusCode, response);
    }
    [HttpPut("edit-pin")]
    public async Task<IActionResult> EditpinPipeline([FromBody] DTO.Sales.PipelineDto.pinDto pinDto)
    {
        var response = await _repo.EditpinPipeline(pinDto);
        return StatusCode(response.StatusCode, response);
    }
    [HttpDelete("{Id}")]
    public async Task<IActionResult> DeletePipeline([FromRoute] Guid Id)
    {
        var response = await _repo.DeletePipeline(Id);
        return StatusCode(response.StatusCode, response);
    }

    [HttpPost("clone/{pipelineId}")]
    public async Task<IActionResult> ClonePipeline(Guid pipelineId)
    {
        var response = await _repo.ClonePipeline(pipelineId);
        return StatusCode(response.StatusCode, response);
    }
    [HttpGet("pipeline-teams-DDL/{pipelineId}")]
    public async Task<IActionResult> PipeLineTeamsDDL(Guid pipelineId)
    {
        var response = await _repo.PipeLineTeamsDDL(pipelineId);
        return StatusCode(response.StatusCode, response);
    }

    [HttpGet("pipeline-DDL")]
    public async Task<dynamic> PipelineDDL()
    {
        var response = await _repo.PipelineDDL();
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// The whole list from the body is handed to the repository in one call.
    /// </summary>
    [HttpPut("update-pipeline-index")]
    public async Task<dynamic> UpdatePipelineIndex([FromBody] List<DTO.Sales.PipelineDto.UpdatePiplelineDto> request)
    {
        var response = await _repo.UpdatePipelineIndex(request);
        return StatusCode(response.StatusCode, response);
    }



}
