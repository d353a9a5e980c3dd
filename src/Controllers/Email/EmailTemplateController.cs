/*
 * Exposes email-template create, read, update and delete endpoints, a dropdown list and a reorder
 * endpoint under api/email-template for authenticated callers. Every action makes one
 * IEmailTemplateRepo call and returns its result as both body and status code, so the controller
 * adds no checks of its own.
 */
using obnora.DTO.EmailTemplate;
using obnora.DTO.Pagination;
using obnora.Repositories.Emails;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Email
{
    [ApiController]
    [Route("api/email-template")]
    [Authorize]

    public class EmailTemplateController : ControllerBase
    {
        private readonly IEmailTemplateRepo _templateService;
        public EmailTemplateController(ILogger<EmailCategoryController> _logger, IEmailTemplateRepo templateService)
        {
            _templateService = templateService;
        }

        /// <summary>
        /// ASP.NET Core ranks literal routes such as get-templates and ddl above this {Id}
        /// parameter route, so those requests are not captured here as an Id.
        /// </summary>
        [HttpGet("{Id}")]
        public async Task<object> GetEmailTemplate(Guid Id)
        {
            var response = await _templateService.GetEmailTemplate(Id);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet]
        [Route("get-templates")]
        public async Task<object> GetEmailTemplates([FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy, Guid? filterByCategoryId)
        {
            // sortBy is an int in this controller and filterByCategoryId is optional; all four
            // arguments come from the query string and are passed through unchanged.
            var response = await _templateService.GetEmailTemplates(paginationFilter, search, sortBy, filterByCategoryId);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("add")]
        public async Task<object> AddEmailTemplate([FromBody] AddOrUpdateEmailTemplateDto dto)
        {
            var response = await _templateService.AddEmailTemplate(dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The same AddOrUpdateEmailTemplateDto serves both add and update; on update, the template
        /// to change is identified by the route Id passed alongside the body.
        /// </summary>
        [HttpPut]
        [Route("update/{Id}")]
        public async Task<object> UpdateEmailTemplate(Guid Id, [FromBody] AddOrUpdateEmailTemplateDto dto)
        {
            var response = await _templateService.UpdateEmailTemplate(Id, dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpDelete]
        [Route("delete/{Id}")]
        public async Task<object> DeleteEmailTemplate(Guid Id)
        {
            var response = await _templateService.DeleteEmailTemplate(Id);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet]
        [Route("ddl")]
        public async Task<object> EmailTemplateDDL()
        {
            var response = await _templateService.EmailTemplateDDL();
            return StatusCode(response.StatusCode, response);
        }
        [HttpPut]
        [Route("update-email-template-index")]
        public async Task<object> UpdateEmailTemplateIndex(Guid templateId, int index)
        {
            // templateId and index have no binding attribute and are not part of the route, so
            // both are read from the query string of the PUT request.
            var response = await _templateService.UpdateEmailTemplateIndex(templateId,index);
            return StatusCode(response.StatusCode, response);
        }

    }
}
