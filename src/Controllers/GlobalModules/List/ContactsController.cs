/*
 * Exposes contact endpoints under api/contacts to authenticated callers. Each action hands its
 * bound arguments to the injected IContactRepo and returns the repo's result as both the HTTP
 * status and the body. The controller keeps no state beyond that repo, so its actions can be
 * called in any order. Adding and updating a contact accept a result that may be either a
 * ResponseType or a ValidationErrorResponse, and take the status from whichever type it is.
 */
using obnora.DTO;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.Filters;
using obnora.Repositories.GlobalModulesRepo.ListRepo;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.GlobalModules.List
{

    /// <summary>
    /// [Authorize] on the class applies to every action. [ApiController] makes complex parameters
    /// without attributes bind from the body, and answers invalid model state with 400 before the
    /// action runs.
    /// </summary>
    [ApiController]
    [Route("api/contacts")]
    [Authorize]
    public class ContactsController : ControllerBase
    {
        private readonly IContactRepo _repo;

        public ContactsController(IContactRepo repo)
        {
            _repo = repo;
        }

        [HttpGet("ddl")]
        public async Task<object> GetContactsDropDownlist()
        {
            ResponseType response = await _repo.GetContactsDropDownlist();
            // The repo decides the status code, and the same object is serialized as the body, so
            // a failure status still carries the repo's response object.
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        public async Task<object> AddContact([FromBody] AddContactDto dto)
        {
            var response = await _repo.AddContact(dto);
            // The repo result is not typed to one response class: a ResponseType supplies its
            // StatusCode, a ValidationErrorResponse its Status, and anything else falls back to
            // 500. For example, a ValidationErrorResponse with Status 400 goes out as a 400 with
            // that object as the body.
            int statusCode = response is ResponseType r ? r.StatusCode : response is ValidationErrorResponse v ? v.Status : StatusCodes.Status500InternalServerError;
            return StatusCode(statusCode, response);
        }

        [HttpPost("add-deal-contact")]
        public async Task<object> AddDealContact([FromBody] AddContactDto contactDto)
        {
            ResponseType response = await _repo.AddDealContact(contactDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut("update-status")]
        public async Task<object> UpdateStatus(string id, bool status)
        {
            ResponseType response = await _repo.UpdateStatus(id, status);
            return StatusCode(response.StatusCode, response);

        }

        [HttpGet]
        public async Task<object> GetContacts([FromQuery] PaginationFilter paginationFilter, string? name, string? order, string? sortBy, ContactEnums.ContactsFilterBy? filterBy)
        {
            ResponseType response = await _repo.GetContacts(paginationFilter, name, order, sortBy, filterBy);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("get-contact/{contactId}")]
        public async Task<object> GetContactById(Guid contactId)
        {
            ResponseType response = await _repo.GetContactById(contactId);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("get-deals/{contactId}")]
        public async Task<object> GetDealsById(Guid contactId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            // Calls GetDealById, passing the contact id together with the paging, search and sort
            // values.
            ResponseType response = await _repo.GetDealById(contactId, paginationFilter, search, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// ASP.NET Core matches routes case-insensitively, so get-activities in lower case also
        /// reaches this action.
        /// </summary>
        [HttpGet("get-Activities/{contactId}")]
        public async Task<object> GetActivitiesById(Guid contactId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {

            ResponseType response = await _repo.GetActivitiesById(contactId, paginationFilter, search, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPut("{Id}")]
        public async Task<object> UpdateContact(UpdateContactDto contactDto, Guid Id)
        {
            var response = await _repo.UpdateContact(contactDto, Id);
            int statusCode = response is ResponseType r ? r.StatusCode : response is ValidationErrorResponse v ? v.Status : StatusCodes.Status500InternalServerError;
            return StatusCode(statusCode, response);
        }

        [HttpDelete("{id}")]
        public async Task<object> DeleteContact(Guid id)
        {
            ResponseType response = await _repo.DeleteContact(id);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("add-attachment")]
        public async Task<object> AddAttachment([FromForm] AddContactAttachmentDto dto)
        {
            ResponseType response = await _repo.AddAttachment(dto);
            return StatusCode(response.StatusCode, response);
        }


        [HttpGet("get-attachments/{contactId}")]
        public async Task<object> GetAttachments([FromRoute] Guid contactId, [FromQuery] PaginationFilter paginationFilter, string? search, AttachmentSortBy? sortBy)
        {
            ResponseType response = await _repo.GetAttachments(contactId, paginationFilter, search, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("download-attachment/{Id}")]
        public async Task<object> DownloadAttachment([FromRoute] Guid Id)
        {
            ResponseType response = await _repo.DownloadAttachment(Id);
            return StatusCode(response.StatusCode, response);
        }


        [HttpPost("note")]
        public async Task<object> AddNote([FromBody] AddContactNoteDto dto)
        {
            ResponseType response = await _repo.AddNote(dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("notes/{contactId}")]
        public async Task<object> GetNotes([FromRoute] Guid contactId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            ResponseType response = await _repo.GetNotes(contactId, paginationFilter, search, sortBy);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("get-logs/{contactId}")]
        public async Task<object> GetLogs([FromRoute] Guid contactId)
        {
            ResponseType response = await _repo.GetLogs(contactId);
            return StatusCode(response.StatusCode, response);
        }
        [HttpPut("update-contact-display-fields")]
        public async Task<object> UpdateContactDisplayFields(List<UpdateDisplayFields> dto)
        {
            ResponseType response = await _repo.UpdateContactDisplayFields(dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpGet("attach-ticket-to-contact")]
        public async Task<object> AttachTicketToContact(Guid contactId, Guid? ticketId)
        {
            ResponseType response = await _repo.AttachTicketToContact(contactId, ticketId);
            return StatusCode(response.StatusCode, response);
        }
    }
}
