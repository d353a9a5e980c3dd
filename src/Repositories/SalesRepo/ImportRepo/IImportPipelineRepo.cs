/*
 * Declares import operations: listing pipelines and a pipeline's deals, uploading deal,
 * organization, contact, activity and pipeline files through separate request types, and
 * downloading a deal sample file.
 */
using obnora.DTO.Sales;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ImportRepo
{
    public interface IImportPipelineRepo
    {
        Task<ResponseType> GetPipelineListAsync();

        Task<ResponseType> GetPipelineDealListAsync(DealImportDealListRequest request);

        Task<ResponseType> UploadDealFileAsync(UploadDealFileRequest request);

        /// <summary>
        /// Unlike the other members, returns raw bytes rather than a ResponseType.
        /// </summary>
        Task<byte[]> DownloadDealSampleFileAsync(Guid id);

        Task<ResponseType> UploadOrganizationFileAsync(UploadOrganizationFileRequest request);

        Task<ResponseType> UploadContactFileAsync(UploadContactFileRequest request);

        Task<ResponseType> UploadActivityFileAsync(UploadActivityFileRequest request);

        Task<ResponseType> UploadPipelineFileAsync(UploadPipelineFileRequest request);
    }
}
