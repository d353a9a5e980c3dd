/*
 * Serves list, dropdown, create, update and delete endpoints for note templates to authenticated
 * users. Every action hands its inputs unchanged to the note template repository. The returned
 * ResponseType is sent back whole, with its StatusCode used as the HTTP status, so the controller
 * itself makes no decisions about success or failure.
 */
using obnora.DTO.Global.SettingDto.NoteSettings;
using obnora.DTO.Pagination;
using obnora.Repositories.GlobalModulesRepo.NoteSettings;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.Settings
{
    [Authorize]
    [Route("api/note-templates")]
    [ApiController]
    public class NoteTemplateController : ControllerBase
    {
        private readonly INoteTemplateRepo _noteTemplateRepo;
        public NoteTemplateController(INoteTemplateRepo _noteTemplateRepo)
        {
            // The constructor parameter has the same name as the field, so the this. prefix is
            // what makes the assignment reach the field rather than the parameter itself.
            this._noteTemplateRepo = _noteTemplateRepo;
        }

        /// <summary>
        /// Paging values bind from the query string. Name is an optional query filter that is
        /// forwarded as null when omitted.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetNoteTemplates([FromQuery] PaginationFilter paginationFilter, string? Name)
        {
            ResponseType results = await _noteTemplateRepo.GetNoteTemplates(paginationFilter, Name);
            return StatusCode(results.StatusCode, results);
        }

        [HttpGet("ddl")]
        public async Task<IActionResult> GetNoteTemplatesDdl()
        {
            ResponseType results = await _noteTemplateRepo.GetNoteTemplatesDDL();
            return StatusCode(results.StatusCode, results);
        }

        [HttpPost]
        public async Task<IActionResult> CreateNoteTemplate([FromBody] AddOrUpdateNoteTemplate dto)
        {
            ResponseType results = await _noteTemplateRepo.AddNoteTemplate(dto);
            return StatusCode(results.StatusCode, results);
        }

        /// <summary>
        /// The DTO has no binding attribute, so [ApiController] infers it from the request body. If
        /// the id does not parse as a Guid, model validation answers 400 before the repository is
        /// called.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> EditNoteCategory(Guid id, AddOrUpdateNoteTemplate dto)
        {
            ResponseType results = await _noteTemplateRepo.UpdateNoteTemplate(id, dto);
            return StatusCode(results.StatusCode, results);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteNoteCategory(Guid id)
        {
            ResponseType results = await _noteTemplateRepo.DeleteNoteTemplate(id);
            return StatusCode(results.StatusCode, results);
        }



    }
}
