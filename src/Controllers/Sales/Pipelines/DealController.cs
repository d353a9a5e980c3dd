/*
 * Exposes deal endpoints under api/deals to authenticated callers, forwarding each request's bound
 * arguments to the injected IDealRepo and turning the repository's result into an HTTP response.
 * Most actions reuse the status code carried on the result as the HTTP status and send the whole
 * result as the body. Actions that document 204 return an empty NoContent response when the
 * repository reports 204. The create, update and close actions accept two result shapes,
 * ResponseType and ValidationErrorResponse, and read the status from whichever arrives. The
 * repository reference is the controller's only field, so requests share no other controller
 * state.
 */
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using syreren.DTO;
using obnora.DTO;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.DTO.Sales.PipelineDto.DealTag;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.Utils.Enums;
using static obnora.Utils.Enums.Pipelines;
using obnora.Utils.Extensions;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
namespace obnora.Controllers.Sales.Pipelines
{
    /// <summary>
    /// The route prefix and [Authorize] cover every action below; [ApiController] binds complex
    /// parameters from the body unless marked otherwise, binds simple ones from route or query, and
    /// returns 400 automatically when binding or validation fails.
    /// </summary>
    [Route("api/deals")]
    [ApiController]
    [Authorize]
    public class DealController : ControllerBase
    {
        /// <summary>
        /// Injected once per controller instance and used by every action; all data access and
        /// business rules happen behind this interface.
        /// </summary>
        private readonly IDealRepo _dealRepo;
        public DealController(IDealRepo repo)
        {
            _dealRepo = repo;
        }


        [HttpPost("contact-list")]
        public async Task<object> GetContactDropdownData(GetContactListDto dto)
        {
            // The repository chooses the status, so a 404 or 500 result becomes that HTTP status
            // with the same object as the body.
            var data = await _dealRepo.GetContactDropdownData(dto);
            return StatusCode(data.StatusCode, data);
        }

        [HttpPost("organization-list")]
        public async Task<object> GetOrganizationDropdownData(GetOrganizationListDto dto)
        {
            var data = await _dealRepo.GetOrganizationDropdownData(dto);
            return StatusCode(data.StatusCode, data);
        }

        [HttpPost("add-contact-with-ticket")]
        public async Task<object> AddContactWithDealAsync(ContactSetDto dto)
        {
            var data = await _dealRepo.AddContactWithDealAsync(dto);
            return StatusCode(data.StatusCode, data);
        }

        [HttpPost("add-organization-with-ticket")]
        public async Task<object> AddOrganizationWithDealAsync(OrganizationSetDto dto)
        {
            var data = await _dealRepo.AddOrganizationWithDealAsync(dto);
            return StatusCode(data.StatusCode, data);
        }

        #region Get
        /// <summary>
        /// Returns the repository object directly instead of wrapping it in StatusCode like the
        /// POST actions; piplelineId is not in the route template, so it is read from the query
        /// string.
        /// </summary>
        [HttpGet]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(DynamicResponseType<IEnumerable<GetDealResponseDto>>), 200)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<DynamicResponseType<IEnumerable<GetDealResponseDto>>> GetAll(Guid piplelineId)
        {
            return await _dealRepo.GetAll(piplelineId);
        }
        #endregion

        #region get deals by id
        /// <summary>
        /// The guid constraint means a non-GUID segment does not match this action; piplelineId
        /// still comes from the query string.
        /// </summary>
        [HttpGet("{dealId:guid}")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(DynamicResponseType<GetDealResponseDto>), 200)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<DynamicResponseType<GetDealResponseDto>> GetById(Guid dealId, Guid piplelineId)
        {
            return await _dealRepo.GetById(dealId, piplelineId);
        }

        #endregion

        #region get-deals-by-board
        /// <summary>
        /// Everything except boardId is optional and read from the query. An omitted pipelineId
        /// arrives as Guid.Empty, and the enums default to OPEN, NONE, BOARD and NONE.
        /// </summary>
        [HttpGet("get-deals-by-board/{boardId:guid}")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(DynamicResponseType<PaginatedResult<PipelineBoardDeals>>), 200)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]

        public async Task<DynamicResponseType<PaginatedResult<PipelineBoardDeals>>> GetDealsByBoardId([FromQuery] PaginationFilter paginationFilter, Guid boardId,
            String activityType = null, DealFilterBy? filterBy = null, string searchQuery = null, Guid pipelineId = default(Guid), WorkModes workMode = WorkModes.OPEN,
            TicketPriorityStatusEnum ticketPriority = TicketPriorityStatusEnum.NONE, PipelineDealFilterBy pipelineDealFilterBy = PipelineDealFilterBy.BOARD, PipelineDealSearchFilterBy pipelineDealSearchFilterBy = PipelineDealSearchFilterBy.NONE, bool? showAllClosed = null)
        {
            // Arguments pass through unchanged, so their order must match the repository method's
            // parameter order exactly.
            return await _dealRepo.GetDealsByBoardId(paginationFilter, boardId,
                activityType, filterBy, searchQuery, pipelineId, workMode, ticketPriority, pipelineDealFilterBy, pipelineDealSearchFilterBy, showAllClosed);
        }

        #endregion

        [HttpPut("move-to-board")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<IActionResult> MoveToBoard(MoveToBoardDto moveToBoardDto)
        {

            // A 204 from the repository becomes an empty response.
            var item = await _dealRepo.MoveToBoard(moveToBoardDto);
            // Any other status, including a 200, is echoed with the result object as the body.
            if (item.StatusCode != StatusCodes.Status204NoContent)
            {
                return StatusCode(item.StatusCode, item);
            }
            return NoContent();
        }

        /// <summary>
        /// Unlike MoveToBoard, this sends the result with its status even when that status is 204.
        /// </summary>
        [HttpPut("keep-in-closed")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<IActionResult> KeepInClosedAsync(KeepInClosedRequest request)
        {
            var result = await _dealRepo.KeepInClosedAsync(request);
            return StatusCode(result.StatusCode, result);
        }

        #region update ticket details
        /// <summary>
        /// ticketId has no guid constraint, so a non-GUID value matches the route but fails
        /// binding, and [ApiController] answers 400 before the repository is called.
        /// </summary>
        [HttpPut("update-ticket-details/{ticketId}")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 400)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<object> UpdateTicketContact(Guid ticketId, UpdateTicketContactDto updateTicketContactDto)
        {
            var data = await _dealRepo.UpdateTicketContact(ticketId, updateTicketContactDto);
            // Only an exact 204 produces an empty body; for example a 404 result returns 404 with
            // the result as the body.
            return data.StatusCode != 204 ? StatusCode(data.StatusCode, data) : NoContent();
        }

        #endregion

        [HttpPost]
        public async Task<object> CreateDeal([FromBody] CreateDealRequestDto dto)
        {
            var result = await _dealRepo.CreateDeal(dto);

            // Pattern matching resolves the status: a ResponseType supplies StatusCode, a
            // ValidationErrorResponse supplies Status, and any other object, or null, falls
            // through to 500.
            int statusCode = result is ResponseType r ? r.StatusCode :
                             result is ValidationErrorResponse v ? v.Status : 500;

            // Both outcomes send the result object with the status resolved above.
            return statusCode == 400 ? StatusCode(statusCode, result) : StatusCode(statusCode, result);
        }


        [HttpPut("{dealId:guid}")]
        public async Task<object> UpdateDeal(Guid dealId, UpdateDealRequestDto updateDealRequestDto)
        {
            var result = await _dealRepo.UpdateDeal(dealId, updateDealRequestDto);

            // Same status resolution as CreateDeal; for example a ValidationErrorResponse with
            // Status 400 yields HTTP 400 with its errors as the body.
            int statusCode = result is ResponseType r ? r.StatusCode :
                             result is ValidationErrorResponse v ? v.Status : 500;

            return statusCode == 400 ? StatusCode(statusCode, result) : StatusCode(statusCode, result);
        }


        [HttpPut("close-deal")]
        public async Task<object> CloseDeal([FromBody] CloseDealRequestDto dto)
        {
            // The result is typed dynamic, but the is patterns below still test its runtime type,
            // so the same ResponseType or ValidationErrorResponse resolution applies.
            dynamic result = await _dealRepo.CloseDealAsync(dto);

            int statusCode = result is ResponseType r ? r.StatusCode :
                             result is ValidationErrorResponse v ? v.Status : 500;

            return StatusCode(statusCode, result);
        }
        /// <summary>
        /// pipelineId comes from the route and the position payload from the body; only an exact
        /// 204 yields NoContent.
        /// </summary>
        [HttpPut("{pipelineId:guid}/position")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 400)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<IActionResult> UpdateDealPosition(Guid pipelineId, UpdateDealPositionRequestDto updateDealPositionRequestDto)
        {
            var item = await _dealRepo.UpdateDealPosition(pipelineId, updateDealPositionRequestDto);
            return item.StatusCode != 204 ? StatusCode(item.StatusCode, item) : NoContent();
        }

        #region delete


        /// <summary>
        /// 409 is listed as a possible repository outcome and passes through unchanged with the
        /// result body.
        /// </summary>
        [HttpDelete("{dealId:guid}")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 409)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]

        public async Task<IActionResult> DeleteDeal(Guid dealId)
        {
            // The repository's result decides between an empty 204 and an echoed error such as 404
            // or 409.
            var item = await _dealRepo.DeleteDeal(dealId);
            if (item.StatusCode != StatusCodes.Status204NoContent)
            {
                return StatusCode(item.StatusCode, item);
            }
            return NoContent();
        }

        #endregion

        #region add-deal-tag
        [HttpPost("add-tag")]
        public async Task<IActionResult> AddDealTag([FromBody] AddDealTagDto tagDto)
        {
            var data = await _dealRepo.AddDealTag(tagDto);
            // The status and body both come from the repository result; no NoContent shortcut is
            // applied here.
            return StatusCode(data.StatusCode, data);

        }
        #endregion


        #region update-deal-date

        /// <summary>
        /// Neither dealId nor datetime appears in the route, so both are bound from the query
        /// string, and a value that cannot be parsed causes an automatic 400.
        /// </summary>
        [HttpPut("update-date")]
        public async Task<object> UpdateDealDate(Guid dealId, DateTime datetime)
        {
            var item = await _dealRepo.UpdateDealDate(dealId, datetime);
            return StatusCode(item.StatusCode, item);
        }
        #endregion

        #region update-deal-display-fields
        /// <summary>
        /// The whole list is bound from the request body and handed to the repository in one call,
        /// so the repository alone decides how each entry is applied.
        /// </summary>
        [HttpPut("update-deal-display-fields")]
        public async Task<object> UpdateDealDisplayFields(List<DTO.Global.ListDto.ContactDtos.UpdateDisplayFields> dto)
        {
            var item = await _dealRepo.UpdateDealDisplayFields(dto);
            return StatusCode(item.StatusCode, item);
        }
        #endregion
        #region update-deal-takeownership
        /// <summary>
        /// The ownership payload comes from the body; the repository result decides the status,
        /// which is echoed with the result as the body.
        /// </summary>
        [HttpPut("update-deal-take-ownership")]
        public async Task<object> UpdateDealTakeOwnership(TakeDealOwnershipDto dto)
        {
            var item = await _dealRepo.UpdateDealTakeOwnership(dto);
            return StatusCode(item.StatusCode, item);
        }
        #endregion
    }
}
