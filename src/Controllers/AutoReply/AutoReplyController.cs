/*
 * Offers create, read, update, delete and toggle operations for auto-reply categories and for
 * templates, which can also be listed per category, under api/old-implementation-auto-reply. Every
 * action forwards its route id and any request body to one method of IAutoReplyRepo. It answers
 * with the HTTP status code stored on the returned ResponseType, with the ResponseType itself as
 * the body. The controller enforces no ordering between calls; whether a template needs an
 * existing category is left to the repository.
 */
using obnora.DTO;
using obnora.Repositories.AutoReplyRepos;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace obnora.Controllers.AutoReplyControllers
{
    [ApiController]
    [Route("api/old-implementation-auto-reply")]
    [Authorize]
    public class AutoReplyController : ControllerBase
    {
        /// <summary>
        /// Readonly and set only in the constructor, so every request handled by this instance uses
        /// the same repository.
        /// </summary>
        private readonly IAutoReplyRepo _repo;

        public AutoReplyController(IAutoReplyRepo repo)
        {
            _repo = repo;
        }

        [HttpGet("categories")]
        public async Task<object> GetCategoriesAsync()
        {
            ResponseType result = await _repo.GetCategoriesAsync();
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// A value in {id} that is not a Guid fails model binding, and [ApiController] returns 400
        /// before the repository is called.
        /// </summary>
        [HttpGet("categories/{id}")]
        public async Task<object> GetCategoryAsync(Guid id)
        {
            ResponseType result = await _repo.GetCategoryAsync(id);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPost("categories")]
        public async Task<object> CreateCategoryAsync(AutoReplyCategoryCreateRequest dto)
        {
            ResponseType result = await _repo.CreateCategoryAsync(dto);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPut("categories/{id}")]
        public async Task<object> UpdateCategoryAsync(Guid id, AutoReplyCategoryUpdateRequest dto)
        {
            ResponseType result = await _repo.UpdateCategoryAsync(id, dto);
            return StatusCode(result.StatusCode, result);
        }

        [HttpDelete("categories/{id}")]
        public async Task<object> DeleteCategoryAsync(Guid id)
        {
            ResponseType result = await _repo.DeleteCategoryAsync(id);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Unlike the other category actions, toggling also requires a ToggleCategoryRequest body,
        /// which is passed along with the route id.
        /// </summary>
        [HttpPost("toggle-category/{categoryId}")]
        public async Task<object> ToggleCategoryAsync(Guid categoryId, ToggleCategoryRequest dto)
        {
            ResponseType result = await _repo.ToggleCategoryAsync(categoryId, dto);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Lists templates by their category's id, whereas templates/{id} below fetches one
        /// template by its own id; the two Guids are different keys.
        /// </summary>
        [HttpGet("category/templates/{categoryId}")]
        public async Task<object> GetTemplatesAsync(Guid categoryId)
        {
            ResponseType result = await _repo.GetTemplatesAsync(categoryId);
            return StatusCode(result.StatusCode, result);
        }

        [HttpGet("templates/{id}")]
        public async Task<object> GetTemplateAsync(Guid id)
        {
            ResponseType result = await _repo.GetTemplateAsync(id);
            return StatusCode(result.StatusCode, result);
        }

        /// <summary>
        /// Creation binds the same AutoReplyTemplateUpdateRequest type that the update action uses,
        /// so a change to that DTO affects both endpoints.
        /// </summary>
        [HttpPost("templates")]
        public async Task<object> CreateTemplateAsync(AutoReplyTemplateUpdateRequest dto)
        {
            ResponseType result = await _repo.CreateTemplateAsync(dto);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPut("templates/{id}")]
        public async Task<object> UpdateTemplateAsync(Guid id, AutoReplyTemplateUpdateRequest dto)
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
        /// Mapped to HTTP DELETE on toggle-template/{id}, so clients must send DELETE to toggle a
        /// template, and only the id is passed.
        /// </summary>
        [HttpDelete("toggle-template/{id}")]
        public async Task<object> ToggleTemplateAsync(Guid id)
        {
            ResponseType result = await _repo.ToggleTemplateAsync( id);
            return StatusCode(result.StatusCode, result);
        }
    }
}
