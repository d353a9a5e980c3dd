/*
 * Exposes HTTP endpoints to create, list, read, update and delete organizations, and to manage
 * their attachments, notes, logs, deals, activities, contacts, display fields and ticket links.
 * Every action passes its bound parameters to IOrganizationRepo and returns that repository
 * response as the body, with an HTTP status taken from it. Most actions read the status straight
 * from response.StatusCode. The add and update actions receive a result that may be one of two
 * response types and pick the status by checking its runtime type.
 */
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.Pagination;
using obnora.Repositories.GlobalModulesRepo.ListRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using static System.Net.Mime.MediaTypeNames;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;

namespace obnora.Controllers.GlobalModules.List
{
    /// <summary>
    /// Every route needs an authenticated caller, and although the class derives from Controller
    /// rather than ControllerBase, each action here returns an object result, not a view.
    /// </summary>
    [ApiController]
    [Route("api/organizations")]
    [Authorize]
    public class OrganizationController : Controller
    {
        private readonly IOrganizationRepo _repo;
        public OrganizationController(IOrganizationRepo repo)
        {
            _repo = repo;
        }

        [HttpPost]
        public async Task<object> AddOrganization([FromBody] OrganizationDto dto)
        {
            try
            {
                var response = await _repo.AddOrganization(dto);
                // The result may be a ResponseType with a StatusCode or a ValidationErrorResponse
                // with a Status, and anything else maps to 500. For example, a
                // ValidationErrorResponse with Status 400 gives a 400 response whose body is that
                // validation object.
                var status = response is ResponseType rt ? rt.StatusCode : response is ValidationErrorResponse ver ? ver.Status : 500;
                if (status == 400)
                    return StatusCode(status, response);
                return StatusCode(status, response);
            }
            catch (Exception)
            {
                // A bare throw rethrows the original exception with its stack trace intact,
                // leaving handling to the request pipeline.
                throw;
            }
        }

        /// <summary>
        /// Paging fields and the optional name, order, sortBy and filterBy all come from the query
        /// string. A filterBy that does not parse as an OrganizationFilterBy value fails model
        /// validation, and [ApiController] answers 400.
        /// </summary>
        [HttpGet]
        public async Task<object> GetOrganizations([FromQuery] PaginationFilter paginationFilter,
            string? name, string? order, string? sortBy, obnora.Utils.Enums.OrganizationEnums.OrganizationFilterBy? filterBy)
        {
            var response = await _repo.GetOrganizations(paginationFilter, name, order, sortBy, filterBy);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// A route segment that is not a valid Guid fails binding, so [ApiController] answers 400
        /// before the repository is called.
        /// </summary>
        [HttpGet("get-organization/{organizationId}")]
        public async Task<object> GetOrganizationsById(Guid organizationId)
        {
            var response = await _repo.GetOrganizationById(organizationId);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Id comes from the {Id} route segment and organizationDto from the request body. The
        /// status is chosen the same way as in AddOrganization, but without the try block.
        /// </summary>
        [HttpPut("{Id}")]
        public async Task<object> UpdateOrganization(UpdateOrganizationDto organizationDto, Guid Id)
        {
            var response = await _repo.UpdateOrganization(organizationDto, Id);
            var status = response is ResponseType rt ? rt.StatusCode : response is ValidationErrorResponse ver ? ver.Status : 500;
            if (status == 400)
                return StatusCode(status, response);
            return StatusCode(status, response);
        }

        [HttpDelete("{id}")]
        public async Task<object> DeleteOrganization(Guid id)
        {
            var response = await _repo.DeleteOrganization(id);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("ddl")]
        public async Task<object> GetOrganizationsDropDownlist()
        {
            var response = await _repo.GetOrganizationsDropDownlist();
            return StatusCode(response.StatusCode, response);
        }

        #region Organization-Information
        /// <summary>
        /// [FromForm] binds the DTO from form fields, so attachments are sent as multipart form
        /// data rather than JSON.
        /// </summary>
        [HttpPost("add-attachment")]
        public async Task<object> AddAttachment([FromForm] AddOrganizationAttachmentDto dto)
        {
            var response = await _repo.AddAttachment(dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// sortBy here must parse as an AttachmentSortBy value, whereas the notes, deals,
        /// activities and contacts listings take a plain nullable int.
        /// </summary>
        [HttpGet("get-attachments/{organizationId}")]
        public async Task<object> GetAttachments([FromRoute] Guid organizationId, [FromQuery] PaginationFilter paginationFilter, string? search, AttachmentSortBy? sortBy)
        {
            var response = await _repo.GetAttachments(organizationId, paginationFilter, search, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The repository result is wrapped in an object result like every other action, so the
        /// client gets its serialized form rather than a file response.
        /// </summary>
        [HttpGet("download-attachment/{Id}")]
        public async Task<object> DownloadAttachment([FromRoute] Guid Id)
        {
            var response = await _repo.DownloadAttachment(Id);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("note")]
        public async Task<object> AddNote([FromBody] AddOrganizationNoteDto dto)
        {
            var response = await _repo.AddNote(dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("notes/{organizationId}")]
        public async Task<object> GetNotes([FromRoute] Guid organizationId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var response = await _repo.GetNotes(organizationId, paginationFilter, search, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("get-logs/{organizationId}")]
        public async Task<object> GetLogs([FromRoute] Guid organizationId)
        {
            var response = await _repo.GetLogs(organizationId);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Unlike its sibling listings, this route has no {organizationId} segment, so
        /// organizationId is read from the query string.
        /// </summary>
        [HttpGet("get-deals")]
        public async Task<object> GetDeals(Guid organizationId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var response = await _repo.GetDeals(organizationId, paginationFilter, search, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("get-activities/{organizationId}")]
        public async Task<object> GetActivities([FromRoute] Guid organizationId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var response = await _repo.GetActivities(organizationId, paginationFilter, search, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("get-contacts/{organizationId}")]
        public async Task<object> GetContacts([FromRoute] Guid organizationId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var response = await _repo.GetContacts(organizationId, paginationFilter, search, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The list is bound from the JSON body as a whole.
        /// </summary>
        [HttpPut("update-organization-display-fields")]
        public async Task<object> UpdateOrganizationDisplayFields(List<UpdateDisplayFields> dto)
        {
            var response = await _repo.UpdateOrganizationDisplayFields(dto);
            return StatusCode(response.StatusCode, response);
        }
        #endregion

        /// <summary>
        /// This GET reads organizationId and an optional ticketId from the query string, and a
        /// missing ticketId reaches the repository as null.
        /// </summary>
        [HttpGet("attach-ticket-to-organization")]
        public async Task<object> AttachTicketToOrganization(Guid organizationId, Guid? ticketId)
        {
            var response = await _repo.AttachTicketToOrganization(organizationId, ticketId);
            return StatusCode(response.StatusCode, response);
        }
    }
}
