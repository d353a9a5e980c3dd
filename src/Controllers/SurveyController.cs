/*
 * Serves two groups of survey endpoints, both handled by the injected survey service: contact
 * surveys (listing, lookup, KPIs and submission) and survey templates (listing, fetch, add,
 * update, delete). Each action awaits one service call and wraps the outcome in an anonymous
 * object with a statusCode field, plus data or a message. The class requires authorization, but
 * survey submission, template listing and single-template fetch opt out with AllowAnonymous. Only
 * the add and update actions catch exceptions, turning them into 400 responses.
 */
using obnora.Utils.Enums;
using obnora.DTO;
using obnora.DTO.Survey;
using obnora.Services.Template;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers
{
    [Route("api/survey")]
    [ApiController]
    [Authorize]
    public class SurveyController : ControllerBase
    {
        private readonly ISurveyService surveyService;

        public SurveyController(ISurveyService surveyService)
        {
            this.surveyService = surveyService;
        }


        [HttpGet("Contact-surveys")]
        public async Task<ActionResult> GetContactSurveys([FromQuery] SearchPage searchPage, string? startDate,
            string? endDate, int? rating)
        {
            // The date filters stay as raw strings and the rating filter stays nullable, so the
            // service does any parsing and decides what a missing filter means.
            var data = await surveyService.GetContactSurveys(searchPage, startDate, endDate, rating);

            return Ok(new { statusCode = 200, data });
        }



        [HttpGet("get-survey-by-ticketId")]
        public async Task<ActionResult> GetContactSurveyByTicketId(string ticketId)
        {
            // ticketId has no route placeholder, so it binds from the query string and may arrive
            // null if the parameter is omitted.
            var data = await surveyService.GetContactSurveyByTicketId(ticketId);

            return Ok(new { statusCode = 200, data });
        }

        /// <summary>
        /// Get a specific customer survey by Id
        /// </summary>
        /// <param name="Id">Id of the Contact-survey</param>
        /// <returns>Requested customer survey</returns>
        [HttpGet("Contact-survey/{Id:Guid}")]
        public async Task<ActionResult> GetCustomerSurvey(Guid Id)
        {
            // The :Guid constraint stops non-GUID segments from matching this route, so a request
            // to Contact-survey/kpis goes to GetCustomerSurveyKPIs instead of failing here.
            var data = await surveyService.GetContactSurvey(Id);

            return Ok(new { statusCode = 200, data });
        }

        /// <summary>
        /// Get survey KPIs
        /// </summary>
        /// <returns>Summary calculation of the survey KPIs</returns>
        [HttpGet("Contact-survey/kpis")]
        public async Task<ActionResult> GetCustomerSurveyKPIs()
        {
            var data = await surveyService.GetContactSurveyKPIs();

            return Ok(new { statusCode = 200, data });
        }

        /// <summary>
        /// Add a new client survey
        /// </summary>
        /// <returns>Successfully added</returns>
        [HttpPost("add/Contact-survey")]
        [AllowAnonymous]
        public async Task<ActionResult> AddCustomerSurvey([FromBody] ContactSurveyVM vm)
        {
            // This endpoint is anonymous, so any exception from the service, including validation
            // failures, comes back as a 400 whose message is the exception text.
            try
            {
                await surveyService.AddContactSurvey(vm);

                return Ok(new { statusCode = 200, message = "Customer survey is successfully added", success = true });
            }
            catch (Exception ex)
            {
                return BadRequest(new { statusCode = 400, message = ex.Message });
            }

        }

        /// <summary>
        /// AllowAnonymous overrides the class-level Authorize, so this listing accepts requests
        /// with no credentials, with the optional token passed on instead.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("all")]
        public async Task<ActionResult> GetAll([FromQuery] SearchPage searchPage,
             [FromQuery] SurveyType surveyType,
             [FromQuery] string? token)
        {

            // A missing or empty token becomes string.Empty, so the service never receives null
            // here.
            var data = await surveyService.GetAll(surveyType, searchPage, string.IsNullOrEmpty(token) ? string.Empty : token);
            return Ok(new { statusCode = 200, data });
        }
        [AllowAnonymous]
        [HttpGet("get-survey-template-byId/{Id:Guid}")]
        public async Task<ActionResult> Get(Guid Id)
        {
            var data = await surveyService.Get(Id);
            return Ok(new { statusCode = 200, data });
        }
        /// <summary>
        /// Unlike add and update, delete has no try/catch, so any service exception leaves this
        /// action unhandled.
        /// </summary>
        [HttpDelete("delete-survey-template/{Id:Guid}")]
        public async Task<ActionResult> Delete(Guid Id)
        {
            await surveyService.Delete(Id);
            return Ok(new { statusCode = 200, message = "Survey deleted successfully" });
        }
        [HttpPost("add-survey-template")]
        public async Task<ActionResult> Add([FromBody] SurveyDto vm)
        {
            try
            {
                var record = await surveyService.Add(vm);
                // The service signals a duplicate for the pipeline by returning Guid.Empty. The
                // HTTP status stays 200 while the body carries 409, so callers must read
                // statusCode in the body.
                if (record.Equals(Guid.Empty))
                {
                    return Ok(new { statusCode = 409, message = $"A Survey already exists for this Pipeline", Id = record });
                }
                return Ok(new { statusCode = 200, message = $"Survey {vm.Title} is successfully added", Id = record });

            }
            catch (Exception ex)
            {
                return BadRequest(new { statusCode = 400, message = ex.Message });
            }
        }

        [HttpPut("update-survey-template/{Id:Guid}")]
        public async Task<ActionResult> Update(Guid Id, [FromBody] SurveyDto vm)
        {
            try
            {
                await surveyService.Update(Id, vm);
                return Ok(new { statusCode = 200, message = $"Survey {vm.Title} is successfully updated", success = true });
            }
            catch (Exception ex)
            {
                return BadRequest(new { statusCode = 400, message = ex.Message });
            }

        }
    }
}
