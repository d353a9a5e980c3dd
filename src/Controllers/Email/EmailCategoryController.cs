/*
 * Exposes email category operations over HTTP under api/email-category, with each action passing
 * its route, query or body values straight to the injected category repository. The repository's
 * response object supplies the HTTP status code and is also returned as the body, so success and
 * error codes are decided in the repository, not here.
 */
using obnora.DTO.EmailCategory;
using obnora.DTO.Pagination;
using obnora.Repositories.Emails;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Email
{
    [ApiController]
    [Route("api/email-category")]
    [Authorize]
    public class EmailCategoryController : ControllerBase
    {
        private readonly IEmailCategoryRepo _categoryRepo;

        public EmailCategoryController(IEmailCategoryRepo _categoryRepo)
        {
            this._categoryRepo = _categoryRepo;
        }

        [HttpGet("get-categories-DDL")]
        public async Task<object> GetCategoriesDDL()
        {
            var response = await _categoryRepo.GetCategoriesDDL();
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The literal routes get-categories-DDL and get-categories take precedence over this
        /// template, so they are not read as an Id.
        /// </summary>
        [HttpGet("{Id}")]
        public async Task<object> GetEmailCategory(Guid Id)
        {
            var response = await _categoryRepo.GetEmailCategory(Id);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpGet("get-categories")]
        public async Task<object> GetEmailCategories([FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var response = await _categoryRepo.GetEmailCategories(paginationFilter, search, sortBy);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost("add")]
        public async Task<object> AddEmailCategory([FromBody] AddOrUpdateEmailCategoryDto dto)
        {
            var response = await _categoryRepo.AddEmailCategory(dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut("update/{Id}")]
        public async Task<object> UpdateEmailCategory(Guid Id, [FromBody] AddOrUpdateEmailCategoryDto dto)
        {
            var response = await _categoryRepo.UpdateEmailCategory(Id, dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpDelete("delete/{Id}")]
        public async Task<object> DeleteEmailCategory(Guid Id)
        {
            var response = await _categoryRepo.DeleteEmailCategory(Id);
            return StatusCode(response.StatusCode, response);
        }
    }
}
