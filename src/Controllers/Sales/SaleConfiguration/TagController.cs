/*
 * Serves authenticated tag endpoints: a paged and searchable list, the full list, and add, update
 * and delete. Each action awaits one ITagRepo method. It then returns the repository's response
 * through StatusCode, so the HTTP status always mirrors the response's StatusCode.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ConfigDto.TagDto;
using obnora.Repositories.SalesRepo.ConfigRepo;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.SaleConfiguration
{
    [Route("api/tags")]
    [ApiController]
    [Authorize]
    public class TagController : ControllerBase
    {
        /// <summary>
        /// Injected once through the constructor and used by every action.
        /// </summary>
        public readonly ITagRepo _tagRepo;

        /// <summary>
        /// Fetch constructor
        /// </summary>
        public TagController(ITagRepo itagRepo)
        {
            _tagRepo = itagRepo;
        }

        /// <summary>
        /// Get Tags
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetTags([FromQuery] PaginationFilter filter, string? search, string? order, string? sortBy)
        {
            // The filter object is bound from the query string because of FromQuery, and search,
            // order and sortBy are optional query values that may be null.
            var response = await _tagRepo.GetTags(filter, search, order, sortBy);

            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Get All Tags
        /// </summary>
        [HttpGet("all")]
        public async Task<IActionResult> GetAllTag()
        {
            // Takes no paging or filter input, unlike GetTags.
            var response = await _tagRepo.GetAllTag();

            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Add Tags
        /// </summary>
        /// <param name="tagDto"></param>
        [HttpPost]
        public async Task<IActionResult> AddTag(TagDto tagDto)
        {
            var response = await _tagRepo.AddTag(tagDto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Update Tag
        /// </summary>
        /// <param name="updateTagDto"></param>
        [HttpPut("{Id}")]
        public async Task<IActionResult> UpdateTag(UpdateTagDto updateTagDto)
        {
            // Only updateTagDto reaches the repository; the {Id} segment is matched by the route
            // but not passed on by this action.
            var response = await _tagRepo.UpdateTag(updateTagDto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Delete Tag
        /// </summary>
        /// <param name="id"></param>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteTag([FromRoute] Guid id)
        {
            // The id segment has no guid constraint, so a non-GUID value reaches model binding,
            // where ApiController's automatic validation answers 400 before this line runs.
            var response = await _tagRepo.DeleteTag(id);
            return StatusCode(response.StatusCode, response);
        }
    }
}
