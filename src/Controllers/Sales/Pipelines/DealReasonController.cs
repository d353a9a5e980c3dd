/*
 * Offers a single authenticated POST that passes the body DTO to the deal reason repository and
 * answers with the repository result, using its StatusCode as the HTTP status.
 */
using obnora.DTO.Sales.PipelineDto.DealReasonDto;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Pipelines
{
    [Route("api/deal-reasons")]
    [ApiController]
    [Authorize] // Require JWT authentication to access these endpoints
    public class DealReasonController : ControllerBase
    {
        private readonly IDealReasonRepo _dealReasonRepository;

        public DealReasonController(IDealReasonRepo _dealReasonRepo)
        {

            _dealReasonRepository = _dealReasonRepo;
        }


        /// <summary>
        /// The DTO has no [FromBody], yet [ApiController] binds a complex type like this from the
        /// JSON body.
        /// </summary>
        [HttpPost]
        public async Task<object> AddDealReason(AddDealReasonDto dto)
        {
            var result = await _dealReasonRepository.AddDealReason(dto);
            return StatusCode(result.StatusCode, result);

        }
    }
}
