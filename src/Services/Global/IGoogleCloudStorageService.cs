/*
 * Declares reading, uploading, downloading and deleting named files in Google Cloud Storage;
 * upload and delete results are ExpandoObject, whose members are set at run time.
 */
using System.Dynamic;

namespace obnora.Services.Global
{
    public interface IGoogleCloudStorageService
    {
        Task<string> GetAsync(string fileNameToRead, int timeOutInMinutes = 30);

        Task<ExpandoObject> UploadAsync(
            IFormFile fileToUpload, 
            string fileNameToSave);

        Task<ExpandoObject> DeleteAsync(string fileNameToDelete);

        Task<byte[]> DownloadAsync(string fileName);

        Task<ExpandoObject> UploadToPublicBucketAsync(IFormFile fileToUpload, string fileNameToSave);
    }

}
