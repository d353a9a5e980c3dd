/*
 * Authenticated endpoints that list pipelines and pipeline deals, upload deal, organization,
 * contact, activity and pipeline files, and download a deal sample file. Every action first calls
 * the injected factory with the fixed _importType key to get an IImportPipelineRepo. It then
 * awaits the matching method and returns its result with the result's StatusCode as the HTTP
 * status. The sample-file download differs: it receives raw bytes and builds either the file
 * response or a 404 itself.
 */
using obnora.DTO.Sales;
using obnora.Middlewares;
using obnora.Repositories.SalesRepo.ImportRepo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Pipelines
{
    [Route("api/import-deals")]
    [ApiController]
    [Authorize] // Require JWT authentication to access these endpoints

    public class ImportDealController : ControllerBase
    {
        /// <summary>
        /// Returns an IImportPipelineRepo for a key string. This controller only ever passes
        /// _importType, so no other key is requested here.
        /// </summary>
        private readonly Func<string, IImportPipelineRepo> _emailServiceFactory;
        /// <summary>
        /// This value is readonly and set inline, so every request resolves the "background"
        /// implementation. Changing it changes the import mode for all eight actions at once.
        /// </summary>
        private readonly string _importType = "background";

        public ImportDealController(Func<string, IImportPipelineRepo> emailServiceFactory)
        {
            _emailServiceFactory = emailServiceFactory;
        }

        [HttpGet("get-pipelines-list")]
        public async Task<object> GetPipelineListAsync()
        {

            var importService = _emailServiceFactory(_importType);
            var result = await importService.GetPipelineListAsync();
            return StatusCode(result.StatusCode, result);

        }



        [HttpPost("get-pipelines-deal-list")]
        public async Task<object> GetPipelineDealListAsync([FromBody] DealImportDealListRequest request)
        {
            // Resolve based on import type
            var importService = _emailServiceFactory(_importType);
            var result = await importService.GetPipelineDealListAsync(request);
            return StatusCode(result.StatusCode, result);

        }



        /// <summary>
        /// [FromForm] binds the multipart form, so the uploaded file and its fields arrive in the
        /// request object; the other upload actions below follow the same shape.
        /// </summary>
        [HttpPost("upload-deals-file")]
        public async Task<object> UploadDealFileAsync([FromForm] UploadDealFileRequest request)
        {

            // Resolve based on import type
            var importService = _emailServiceFactory(_importType);
            var result = await importService.UploadDealFileAsync(request);
            return StatusCode(result.StatusCode, result);

        }

        [HttpGet("download-deals-sample-file/{id:guid}")]
        public async Task<IActionResult> DownloadDealSampleFileAsync(Guid id)
        {


            // Resolve based on import type
            var importService = _emailServiceFactory(_importType);
            var fileBytes = await importService.DownloadDealSampleFileAsync(id);
            // A null byte array means no sample for this id and is answered with 404 and an
            // ErrorResponse body. Any non-null array, even an empty one, is returned as a file.
            if (fileBytes == null)
                return NotFound(new ErrorResponse(404, "No data found against the provided id"));

            var fileName = "DealSampleFile.xls";
            // Passing a download name makes File send a Content-Disposition attachment header, so
            // browsers save the bytes under fileName instead of displaying them.
            return File(fileBytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);

        }

        [HttpPost("upload-organizations-file")]
        public async Task<object> UploadOrganizationFileAsync([FromForm] UploadOrganizationFileRequest request)
        {
            // Resolve based on import type
            var importService = _emailServiceFactory(_importType);
            var result = await importService.UploadOrganizationFileAsync(request);
            return StatusCode(result.StatusCode, result);

        }

        [HttpPost("upload-contacts-file")]
        public async Task<object> UploadContactFileAsync([FromForm] UploadContactFileRequest request)
        {
            // Resolve based on import type
            var importService = _emailServiceFactory(_importType);
            var result = await importService.UploadContactFileAsync(request);
            return StatusCode(result.StatusCode, result);

        }

        [HttpPost("upload-activities-file")]
        public async Task<object> UploadActivityFileAsync([FromForm] UploadActivityFileRequest request)
        {
            // Resolve based on import type
            var importService = _emailServiceFactory(_importType);
            var result = await importService.UploadActivityFileAsync(request);
            return StatusCode(result.StatusCode, result);

        }

        [HttpPost("upload-pipelines-file")]
        public async Task<object> UploadPipelineFileAsync([FromForm] UploadPipelineFileRequest request)
        {
            // Resolve based on import type
            var importService = _emailServiceFactory(_importType);
            var result = await importService.UploadPipelineFileAsync(request);
            return StatusCode(result.StatusCode, result);

        }
    }
}
