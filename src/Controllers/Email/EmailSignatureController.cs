/*
 * Exposes create, read, update, delete and dropdown endpoints for email signatures under
 * api/email-signature, all of which require authentication. Each action forwards its bound
 * arguments to one IEmailSignatureRepo call. It returns that result with the status code the
 * repository set, so validation and not-found handling live in the repository.
 */
using obnora.DTO.EmailSignature;
using obnora.DTO.Pagination;
using obnora.Repositories.Emails;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Email
{
    [ApiController]
    [Route("api/email-signature")]
    [Authorize]
    public class EmailSignatureController : ControllerBase
    {
        private readonly IEmailSignatureRepo _signatureService;
        public EmailSignatureController(ILogger<EmailCategoryController> _logger, IEmailSignatureRepo signatureService)
        {
            _signatureService = signatureService;
        }
        [HttpGet]
        [Route("get-signatures")]
        public async Task<object> GetEmailSignatures([FromQuery] PaginationFilter filter, string? search, string? order, string? sortBy)
        {
            ResponseType response = await _signatureService.GetSignatures(filter, search, order, sortBy);
            return StatusCode(response.StatusCode, response);
        }
        /// <summary>
        /// The {Id} template matches any single segment. ASP.NET Core routing ranks literal
        /// segments such as get-signatures and get-email-signature-ddl ahead of parameter segments,
        /// so those GET requests are not captured here as an Id.
        /// </summary>
        [HttpGet]
        [Route("{Id}")]
        public async Task<object> GetEmailSignature(Guid Id)
        {
            var response = await _signatureService.GetSignature(Id);
            return StatusCode(response.StatusCode, response);
        }
        [HttpPost("add")]
        public async Task<object> AddEmailSignature([FromBody] AddEmailSignatureDto dto)
        {
            var response = await _signatureService.AddSignature(dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut]
        [Route("update/{Id}")]
        public async Task<object> UpdateEmailSignature(Guid Id, [FromBody] UpdateEmailSignatureDto dto)
        {
            var response = await _signatureService.UpdateSignature(Id, dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpDelete]
        [Route("delete/{Id}")]
        public async Task<object> DeleteEmailSignature(Guid Id)
        {
            var response = await _signatureService.DeleteSignature(Id);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet]
        [Route("get-signature-by-email-ddl/{Id}")]
        public async Task<object> GetSignatureByEmail(Guid Id)
        {
            var response = await _signatureService.GetSignatureByEmail(Id);
            return StatusCode(response.StatusCode, response);
        }
        [HttpGet]
        [Route("get-email-signature-ddl")]
        public async Task<object> GetEmailDDL()
        {
            var response = await _signatureService.GetEmailSignatureDDL();
            return StatusCode(response.StatusCode, response);
        }

    }
}
