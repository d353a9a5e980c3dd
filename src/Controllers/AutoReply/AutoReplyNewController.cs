/*
 * Manages auto-reply categories and templates under api/auto-reply and adds a per-pipeline view of
 * template boards. Each action passes its route id or request body straight to IAutoReplyNewRepo.
 * It replies with the status code held in the returned ResponseType and uses that ResponseType as
 * the body. Template create and update take the ARTemplate request types, and category toggling
 * needs only the id.
 */
using obnora.DTO.NewAr;
using obnora.Repositories.AutoReplyRepos;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.AutoReplyControllers
{
    [ApiController]
    [Route("api/auto-reply")]
    [Authorize]
    public class AutoReplyNewController : ControllerBase
    {
        /// <summary>
        /// Injected through the constructor and never reassigned, so all actions share one
        /// repository per controller instance.
        /// </summary>
        private readonly IAutoReplyNewRepo _repo;
        
        public AutoReplyNewController(IAutoReplyNewRepo repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// The only action here keyed by a pipeline id rather than a category or template id.
        /// </summary>
        [HttpGet("template-boards/{pipelineId}")]
        public async Task<object> GetTemplateBoardsAsync(Guid pipelineId)
        {
            ResponseType result = await _repo.GetTemplateBoardsAsync(pipelineId);
            return StatusCode(result.StatusCode, result);
        }

        [HttpGet("categories")]
        public async Task<object> GetCategoriesAsync()
        {
            ResponseType result = await _repo.GetCategoriesAsync();
            return StatusCode(result.StatusCode, result);
        }

        [HttpDelete("categories/{id}")]
        public async Task<object> DeleteCategoryAsync(Guid id)
        {
            ResponseType result = await _repo.DeleteCategoryAsync(id);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// No request body is bound here; only the category id reaches the repository.
        /// </summary>
        [HttpPost("toggle-category/{categoryId}")]
        public async Task<object> ToggleCategoryAsync(Guid categoryId)
        {
            ResponseType result = await _repo.ToggleCategoryAsync(categoryId);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("templates")]
        public async Task<object> CreateTemplateAsync(ARTemplateCreateRequest dto)
        {
            ResponseType result = await _repo.CreateTemplateAsync(dto);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPut("templates/{id}")]
        public async Task<object> UpdateTemplateAsync(Guid id, ARTemplateUpdateRequest dto)
        {
            ResponseType result = await _repo.UpdateTemplateAsync(id, dto);
            return StatusCode(result.StatusCode, result);
        }

        [HttpDelete("templates/{id}")]
        public async Task<object> DeleteTemplateAsync(Guid id)
        {
            ResponseType result = await _repo.DeleteTemplateAsync(id);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Toggling a template is routed as HTTP DELETE, so clients send DELETE to
        /// toggle-template/{id} rather than POST.
        /// </summary>
        [HttpDelete("toggle-template/{id}")]
        public async Task<object> ToggleTemplateAsync(Guid id)
        {
            ResponseType result = await _repo.ToggleTemplateAsync(id);
            return StatusCode(result.StatusCode, result);
        }
    }
}
