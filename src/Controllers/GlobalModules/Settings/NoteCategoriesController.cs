/*
 * Routes note category requests to INoteCategoryRepo. It covers a paged list with an optional name
 * filter, a separate unpaged dropdown list, the usual create, update and delete, and repositioning
 * a note template. Each action awaits a single repository call and relays that call's StatusCode
 * and body unchanged, so every status and error decision lives in the repository.
 */
using obnora.DTO.Global.SettingDto.NoteSettings;
using obnora.DTO.Pagination;
using obnora.Repositories.GlobalModulesRepo.NoteSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.Settings
{
    [Route("api/note-categories")]
    [ApiController]
    [Authorize]
    public class NoteCategoryController : ControllerBase
    {
        private readonly INoteCategoryRepo _noteCategoryRepo;


        public NoteCategoryController(INoteCategoryRepo _noteCategoryRepo)
        {
            this._noteCategoryRepo = _noteCategoryRepo;
        }

        [HttpGet]
        public async Task<IActionResult> GetNoteCategories([FromQuery] PaginationFilter paginationFilter, string? Name)
        {
            var response = await _noteCategoryRepo.GetNoteCategories(paginationFilter, Name);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The literal "ddl" segment gives this list its own path, GET api/note-categories/ddl,
        /// kept apart from the paged list at the controller root.
        /// </summary>
        [HttpGet("ddl")]
        public async Task<IActionResult> GetNoteCategoriesDdl()
        {
            var response = await _noteCategoryRepo.GetNoteCategoriesDDL();
            return StatusCode(response.StatusCode, response);
        }


        [HttpPost]
        public async Task<IActionResult> CreateNoteCategory([FromBody] AddOrUpdateNoteCategoryDto dto)
        {
            var response = await _noteCategoryRepo.AddCategory(dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// One DTO type serves both create and update. The route id selects the category to change,
        /// and [ApiController] reads the DTO from the body.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> EditNoteCategory(Guid id, AddOrUpdateNoteCategoryDto dto)
        {
            var response = await _noteCategoryRepo.UpdateCategory(id, dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteNoteCategory(Guid id)
        {
            var response = await _noteCategoryRepo.DeleteCategory(id);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Routing prefers this literal segment over the "{id}" PUT template, so the path is not
        /// read as a category id. templateId and index come from the query string, as in
        /// ?templateId=&lt;guid&gt;&amp;index=2.
        /// </summary>
        [HttpPut("update-note-template-index")]
        public async Task<object> UpdateNoteCategoryTemplateIndex(Guid templateId, int index)
        {
            var response = await _noteCategoryRepo.UpdateNoteCategoryTemplateIndex(templateId, index);
            return StatusCode(response.StatusCode, response);
        }

    }
}
