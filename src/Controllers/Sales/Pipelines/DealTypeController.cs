/*
 * Authenticated CRUD endpoints for deal types, each delegating to the deal type repository and
 * echoing its result with the result's StatusCode as the HTTP status. Add and update take the same
 * DTO shape; update also passes the route Id.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealType;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Pipelines
{
    [Route("api/deal/type")]
    [ApiController]
    [Authorize] // Require JWT authentication to access these endpoints

    public class DealTypeController : ControllerBase
    {
        private readonly IDealTypeRepo _dealTypeRepository;

        public DealTypeController(IDealTypeRepo _repo)
        {
            _dealTypeRepository = _repo;

        }

        /// <summary>
        /// Takes no input and returns whatever the repository's GetDDL yields, with no paging or
        /// search values passed.
        /// </summary>
        [HttpGet("get-types-DDL")]
        public async Task<object> GetDealTypesDDL()
        {
            var result = await _dealTypeRepository.GetDDL();
            return StatusCode(result.StatusCode, result);

        }

        /// <summary>
        /// Unlike the note and product listings, sorting here takes both an order string and a
        /// string sortBy. All of them are read from the query string and forwarded unchanged to
        /// GetAll.
        /// </summary>
        [HttpGet("get-types")]
        public async Task<object> GetDealTypes([FromQuery] PaginationFilter paginationFilter, string? search, string? order, string? sortBy)
        {
            var result = await _dealTypeRepository.GetAll(paginationFilter, search, order, sortBy);
            return StatusCode(result.StatusCode, result);

        }

        [HttpPost("add")]
        public async Task<object> AddDealType([FromBody] AddOrUpdateDealTypeDto dto)
        {

            var result = await _dealTypeRepository.Add(dto);
            return StatusCode(result.StatusCode, result);

        }

        [HttpPut("update/{Id}")]
        public async Task<object> UpdateDealType(Guid Id, [FromBody] AddOrUpdateDealTypeDto dto)
        {
            var result = await _dealTypeRepository.Update(Id, dto);
            return StatusCode(result.StatusCode, result);

        }

        [HttpDelete("delete/{Id}")]
        public async Task<object> DeleteDealType(Guid Id)
        {
            var result = await _dealTypeRepository.Delete(Id);
            return StatusCode(result.StatusCode, result);

        }
    }
}
