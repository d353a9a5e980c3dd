/*
 * Exposes attachment update and delete over HTTP to authenticated callers. Each request goes
 * straight to the injected attachment repository, and the returned ResponseType becomes the
 * response body, with the HTTP status taken from its StatusCode.
 */
using obnora.DTO.Global;
using obnora.Repositories.GlobalModulesRepo.Attachments;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.List
{

    [ApiController]
    [Route("api/attachments")]
    [Authorize]
    public class AttachmentController : ControllerBase
    {
        private readonly IAttachmentRepo _repo;

        public AttachmentController(IAttachmentRepo repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// [FromForm] means the update DTO is bound from form fields, not from a JSON body.
        /// </summary>
        [HttpPut("{id:guid}")]
        public async Task<IActionResult> UpdateAttachmentAsync(Guid id, [FromForm] AttachmentUpdateDto dto)
        {
            ResponseType response = await _repo.UpdateAttachmentAsync(id, dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The guid constraint stops a non-GUID id from matching this route. actionId and type are
        /// read from the query string, and type falls back to "organization" when the query omits
        /// it.
        /// </summary>
        [HttpDelete("{id:guid}")]
        public async Task<IActionResult> DeleteAttachmentAsync(Guid id, Guid actionId, string type = "organization")
        {
            ResponseType response = await _repo.DeleteAttachmentAsync(id, actionId, type);
            return StatusCode(response.StatusCode, response);
        }
    }
}
