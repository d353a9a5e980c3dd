/*
 * Authenticated endpoints that read, update and delete pipeline boards. They pass ids and the
 * update DTO to the pipeline board repository and return its result, using that result's
 * StatusCode as the HTTP status.
 */
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.DTO.Sales.PipelineDto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Pipelines
{
    [Authorize] // Require JWT authentication to access these endpoints

    [Route("api/pipeline-boards")]
    [ApiController]
    public class PipelineBoardController : ControllerBase
    {
        private readonly IPipelineBoardRepo _repo;

        public PipelineBoardController(IPipelineBoardRepo pipelineBoardRepo)
        {
            _repo = pipelineBoardRepo;
        }

        /// <summary>
        /// GET {id} and GET get-board/{id} are separate routes calling different repository
        /// methods, GetPipelineBoards and GetBoardAsync. The literal get-board prefix keeps the two
        /// routes from colliding.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetPipelineBoards(Guid id)
        {
            var result = await _repo.GetPipelineBoards(id);
            return StatusCode(result.StatusCode, result);
        }

        [HttpGet("get-board/{id}")]
        public async Task<IActionResult> GetBoardAsync(Guid id)
        {
            var result = await _repo.GetBoardAsync(id);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// PUT and DELETE reuse the {id} template of the first GET, so the verb decides which
        /// action runs.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateBoard(Guid id, [FromBody] PipelineBoardUpdateDto pipelineBoardUpdateDto)
        {
            var result = await _repo.UpdateBoard(id, pipelineBoardUpdateDto);
            return StatusCode(result.StatusCode, result);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteBoard(Guid id)
        {
            var result = await _repo.DeleteBoard(id);
            return StatusCode(result.StatusCode, result);
        }
    }
}
