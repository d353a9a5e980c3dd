/*
 * Turns pipeline and user analytics results into downloadable Excel or PDF files. Each action runs
 * one analytics repository query with the posted filter. It answers 400 unless the query reports
 * status 200 with non-null data. It then checks that the data is a sequence of the row type
 * expected for that report before handing it to the export repository. The Excel and PDF variants
 * of a report run the same query and differ only in the exporter method, content type and file
 * name, plus a title string for PDF.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Repositories.Analytics.ModuleAnalytics;
using obnora.Repositories.Analytics.UserAnalytics;
using obnora.Repositories.Export;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModulePipeline = obnora.DTO.Analytics.ModuleAnalytics.Pipeline;

namespace obnora.Controllers.Export
{
    /// <summary>
    /// [Authorize] on the class means every export route needs an authenticated caller, and
    /// [ApiController] binds complex filter parameters from the JSON body and answers 400 itself
    /// when model validation fails.
    /// </summary>
    [ApiController]
    [Route("api/export")]
    [Authorize]
    public class ExportController : ControllerBase
    {
        private readonly IPipelineAnalyticsRepo _pipelineAnalyticsRepo;
        /// <summary>
        /// Serves only the two user-lost-deals actions; the other four use the pipeline repository.
        /// </summary>
        private readonly IUserAnalyticsRepo _userAnalyticsRepo;
        /// <summary>
        /// Both output formats go through this one dependency, which turns a typed row sequence
        /// into Excel or PDF content.
        /// </summary>
        private readonly IExportRepo _exportRepo;

        public ExportController(IPipelineAnalyticsRepo _pipelineAnalyticsRepo, IUserAnalyticsRepo _userAnalyticsRepo,
            IExportRepo _exportRepo)
        {
            this._pipelineAnalyticsRepo = _pipelineAnalyticsRepo;
            this._userAnalyticsRepo = _userAnalyticsRepo;
            this._exportRepo = _exportRepo;
        }

        [HttpPost("won-deals")]
        public async Task<IActionResult> ExportWonDeals(ModuleAnalyticsFilter filter)
        {
            var response = await _pipelineAnalyticsRepo.GetTop5PipelinesByWonDeals(filter);
            // Any status other than 200, such as 404 or 500, reaches the client as 400 with the
            // repository's message, and a 200 with null Data is treated the same way.
            if (response.StatusCode != 200 || response.Data == null)
            {
                return BadRequest(new { message = response.Message });
            }
            // Data is typed loosely, so this pattern match both casts and guards. Only a sequence
            // of Top5PipelinesByWonDeals reaches the exporter, and rows of any other type fall
            // through to the 400 below.
            if (response.Data is IEnumerable<ModulePipeline.Top5PipelinesByWonDeals> data)
            {
                var fileStream = _exportRepo.ExportToExcel(data);
                // Standard MIME type for .xlsx workbooks, so clients treat the response as a
                // spreadsheet.
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                var fileName = "Top5PipelinesByWonDeals.xlsx";

                // Passing a file name makes File() add a Content-Disposition attachment header, so
                // the client saves the content as Top5PipelinesByWonDeals.xlsx.
                return File(fileStream, contentType, fileName);
            }
            return BadRequest(new { message = "Invalid data format." });
        }

        [HttpPost("won-deals-pdf")]
        public async Task<IActionResult> ExportWonDealsPdf(ModuleAnalyticsFilter filter)
        {
            var response = await _pipelineAnalyticsRepo.GetTop5PipelinesByWonDeals(filter);
            if (response.StatusCode != 200 || response.Data == null)
            {
                return BadRequest(new { message = response.Message });
            }
            if (response.Data is IEnumerable<ModulePipeline.Top5PipelinesByWonDeals> data)
            {
                // The second argument is a title string for the PDF exporter; the Excel exporter
                // takes no title.
                var fileStream = _exportRepo.ExportToPdf(data, "Top 5 Pipelines By Won Deals");
                var contentType = "application/pdf";
                var fileName = "Top5PipelinesByWonDeals.pdf";

                return File(fileStream, contentType, fileName);
            }
            return BadRequest(new { message = "Invalid data format." });
        }

        [HttpPost("lost-deals")]
        public async Task<IActionResult> ExportLostDeals(ModuleAnalyticsFilter filter)
        {
            // Same flow as the won-deals export, but it queries lost deals and matches
            // Top5PipelinesByLostDeals rows.
            var response = await _pipelineAnalyticsRepo.GetTop5PipelinesByLostDeals(filter);
            if (response.StatusCode != 200 || response.Data == null)
            {
                return BadRequest(new { message = response.Message });
            }
            if (response.Data is IEnumerable<ModulePipeline.Top5PipelinesByLostDeals> data)
            {
                var fileStream = _exportRepo.ExportToExcel(data);
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                var fileName = "Top5PipelinesByLostDeals.xlsx";

                return File(fileStream, contentType, fileName);
            }
            return BadRequest(new { message = "Invalid data format." });
        }

        [HttpPost("lost-deals-pdf")]
        public async Task<IActionResult> ExportLostDealsPdf(ModuleAnalyticsFilter filter)
        {
            var response = await _pipelineAnalyticsRepo.GetTop5PipelinesByLostDeals(filter);
            if (response.StatusCode != 200 || response.Data == null)
            {
                return BadRequest(new { message = response.Message });
            }
            if (response.Data is IEnumerable<ModulePipeline.Top5PipelinesByLostDeals> data)
            {
                var fileStream = _exportRepo.ExportToPdf(data, "Top 5 Pipelines By Lost Deals");
                var contentType = "application/pdf";
                var fileName = "Top5PipelinesByLostDeals.pdf";

                return File(fileStream, contentType, fileName);
            }
            return BadRequest(new { message = "Invalid data format." });
        }

        [HttpPost("user-lost-deals")]
        public async Task<IActionResult> ExportUserLostDeals(UserAnalyticsFilter filter)
        {
            // Takes a UserAnalyticsFilter and queries the user analytics repository. The match
            // below expects Top5PipelinesByUserLostDeals rows from the pipeline DTO namespace, and
            // data of any other shape yields the "Invalid data format." response.
            var response = await _userAnalyticsRepo.GetLossDeals(filter);
            if (response.StatusCode != 200 || response.Data == null)
            {
                return BadRequest(new { message = response.Message });
            }
            if (response.Data is IEnumerable<ModulePipeline.Top5PipelinesByUserLostDeals> data)
            {
                var fileStream = _exportRepo.ExportToExcel(data);
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                var fileName = "Top5PipelinesByUserLostDeals.xlsx";

                return File(fileStream, contentType, fileName);
            }
            return BadRequest(new { message = "Invalid data format." });
        }

        [HttpPost("user-lost-deals-pdf")]
        public async Task<IActionResult> ExportUserLostDealsPdf(UserAnalyticsFilter filter)
        {
            // Same query and checks as the Excel variant above; only the exporter call, MIME type
            // and file name differ.
            var response = await _userAnalyticsRepo.GetLossDeals(filter);
            if (response.StatusCode != 200 || response.Data == null)
            {
                return BadRequest(new { message = response.Message });
            }
            if (response.Data is IEnumerable<ModulePipeline.Top5PipelinesByUserLostDeals> data)
            {
                var fileStream = _exportRepo.ExportToPdf(data, "Top 5 Pipelines By User Lost Deals");
                var contentType = "application/pdf";
                var fileName = "Top5PipelinesByUserLostDeals.pdf";

                return File(fileStream, contentType, fileName);
            }
            return BadRequest(new { message = "Invalid data format." });
        }
    }
}
