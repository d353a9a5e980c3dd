/*
 * Serves one authenticated GET that hands the route's deal id to the deal log repository and
 * returns its result, with the result's StatusCode as the HTTP status.
 */
using obnora.Repositories.SalesRepo.PipelinesRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Pipelines
{
    [Route("api/deal/log")]
    [ApiController]
    [Authorize] // Require JWT authentication to access these endpoints


    public class DealLogController : ControllerBase
    {
        private readonly IDealLogRepo _dealLogRepository;
        public DealLogController(IDealLogRepo _dealLogRepo)
        {

            _dealLogRepository = _dealLogRepo;

        }

        /// <summary>
        /// A dealId that does not parse as a Guid fails binding and gets an automatic 400 from
        /// [ApiController].
        /// </summary>
        [HttpGet("{dealId}")]
        public async Task<object> GetLogs([FromRoute] Guid dealId)
        {
            var result = await _dealLogRepository.GetLogs(dealId);

            return StatusCode(result.StatusCode, result);

        }
    }
}
