/*
 * Exposes update and delete endpoints for notes under api/notes to authenticated callers,
 * forwarding each call to the injected INoteRepo and returning the repo result's StatusCode with
 * that result as the body.
 */
using obnora.DTO.Global;
using obnora.Repositories.GlobalModulesRepo.Notes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.List
{
    [ApiController]
    [Route("api/notes")]
    [Authorize]
    public class NoteController : ControllerBase
    {
        private INoteRepo repo;

        public NoteController(INoteRepo repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// The guid route constraint means a non-GUID id matches no route, so the request gets 404
        /// instead of reaching the repo.
        /// </summary>
        [HttpPut("{id:guid}")]
        public async Task<IActionResult> UpdateNoteAsync([FromRoute] Guid id, [FromBody] NoteUpdateDto dto)
        {
            var value = await repo.UpdateNoteAsync(id, dto);
            return StatusCode(value.StatusCode, value);
        }

        [HttpDelete("{id:guid}")]
        public async Task<IActionResult> DeleteNoteAsync([FromRoute] Guid id, [FromQuery] Guid actionId, [FromQuery] string type = "organization")
        {
            var value = await repo.DeleteNoteAsync(id, actionId, type);
            return StatusCode(value.StatusCode, value);
        }

    }
}
