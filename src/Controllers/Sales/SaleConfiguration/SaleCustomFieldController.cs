/*
 * Exposes authenticated HTTP endpoints for listing, reading, creating, updating, deleting and
 * reordering sale custom fields, and hands every request straight to the injected
 * ISaleCustomFieldRepo. No action holds logic of its own: each awaits one repository call and
 * returns what it gets. Create, Delete and UpdateCustomFieldIndexing copy the repository's
 * StatusCode onto the HTTP reply. GetAll, UnusedCustomField, GetById and Update return the
 * response object as it is. The controller keeps no state besides the repository reference, so the
 * endpoints can be called in any order.
 */
using obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto;
using obnora.Repositories.SalesRepo.ConfigRepo;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.IdentityModel.Tokens;

namespace obnora.Controllers.Sales.SaleConfiguration
{
    /// <summary>
    /// Every action below sits under this base path, and the class-level Authorize attribute makes
    /// each of them require an authenticated caller.
    /// </summary>
    [Route("api/custom-fields-configuration")]
    [ApiController]
    [Authorize]
    public class SaleCustomFieldController : ControllerBase
    {
        /// <summary>
        /// Set once by dependency injection in the constructor and shared by all actions; no action
        /// calls anything else.
        /// </summary>
        private readonly ISaleCustomFieldRepo _saleCustomFieldRepo;

        public SaleCustomFieldController(ISaleCustomFieldRepo repo)
        {
            _saleCustomFieldRepo = repo;

        }
        /// <summary>
        /// Get All Sale Custom Field
        /// </summary>

        [HttpGet]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(DynamicResponseType<IEnumerable<GetSaleCustomFieldResponseDto>>), 200)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<DynamicResponseType<GetSaleCustomFieldResponseDtoMain>> GetAll(Utils.Enums.CustomFieldFor customFieldFor)
        {
            // customFieldFor is a simple enum parameter with no route segment, so it is bound from
            // the query string and passed unchanged to select which custom fields are listed.
            var response = await _saleCustomFieldRepo.GetAll(customFieldFor);
            return response;
        }

        /// <summary>
        /// Get Unused Sale Custom Field
        /// </summary>
        [HttpGet("UnusedCustomField")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(DynamicResponseType<IEnumerable<GetSaleCustomFieldResponseDto>>), 200)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<object> UnusedCustomField(Utils.Enums.CustomFieldFor customFieldFor, string? order, string? sortBy)
        {
            // order and sortBy are optional query values and may be null; they are forwarded as
            // given, so any default sorting is left to the repository.
            var response = await _saleCustomFieldRepo.unusedCustomField(customFieldFor, order, sortBy);
            return response;
        }

        /// <summary>
        /// Get Sale Custom Field By Id
        /// </summary>
        /// <param name="customFieldId"></param>
        [HttpGet("{customFieldId:guid}")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(DynamicResponseType<GetSaleCustomFieldResponseDto>), 200)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 404)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> GetById(Guid customFieldId)
        {
            // The guid route constraint means a path segment that is not a GUID never reaches this
            // action.
            var response = await _saleCustomFieldRepo.GetById(customFieldId);
            return response;
        }

        /// <summary>
        /// Create new Sale Custom Field
        /// </summary>
        /// <param name="sale"></param>


        [HttpPost]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(DynamicResponseType<GetSaleCustomFieldResponseDto>), 200)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<object> Create(SaleCustomFieldStoreDto sale)
        {
            var response = await _saleCustomFieldRepo.Create(sale);

            // Passing response.StatusCode to StatusCode makes the HTTP status match the status the
            // repository chose, for example 500 when it reports a failure.
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Update Sale Custom Field
        /// </summary>
        /// <param name="saleCustomField"></param>
        /// <param name="customFieldId"></param>
        [HttpPut("{customFieldId:guid}")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(DynamicResponseType<GetSaleCustomFieldResponseDto>), 200)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> Update(UpdateSaleCustomFieldRequest saleCustomField, Guid customFieldId)
        {
            // The body DTO and the route GUID travel separately, and both go to the repository,
            // which receives the id from the URL rather than from the body.
            var response = await _saleCustomFieldRepo.Update(saleCustomField, customFieldId);

            return response;
        }

        /// <summary>
        /// Delete Sale Custom Field
        /// </summary>
        /// <param name="customFieldId"></param>
        [HttpDelete("{customFieldId:guid}")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(DynamicResponseType<GetSaleCustomFieldResponseDto>), 200)]
        [ProducesResponseType(typeof(DynamicResponseType<>), 500)]
        public async Task<object> Delete(Guid customFieldId, Utils.Enums.CustomFieldFor customFieldType)
        {
            // customFieldType comes from the query string and is handed on together with the id.
            var response = await _saleCustomFieldRepo.Delete(customFieldId, customFieldType);

            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// This literal path does not satisfy the guid constraint on Update's route, so the two PUT
        /// routes cannot match the same URL.
        /// </summary>
        [HttpPut("update-custom-field-indexing")]
        public async Task<object> UpdateCustomFieldIndexing(UpdateCustomFieldIndexingDto dto)
        {
            // Under ApiController the complex dto parameter is read from the request body.
            var response = await _saleCustomFieldRepo.UpdateCustomFieldIndexing(dto);

            return StatusCode(response.StatusCode, response);
        }
    }
}
