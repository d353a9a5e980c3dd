/*
 * Wraps Google Cloud Storage for the app: it signs time-limited read links, uploads form files to
 * a private or a public bucket, and deletes and downloads objects. One credential is read from the
 * configured key file when the service is built, and every call shares it. Each operation builds
 * its own StorageClient through CreateClient and disposes of it when done. Upload and delete
 * report their outcome as an ExpandoObject carrying StatusCode and Message, plus Url when an
 * upload succeeds, instead of throwing. GetAsync logs and rethrows, while DownloadAsync lets
 * errors pass through unlogged.
 */
using System.Dynamic;
using Google.Apis.Auth.OAuth2;
using obnora.Utils.GoogleStorage;
using Google.Apis.Download;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Object = Google.Apis.Storage.v1.Data.Object;

namespace obnora.Services.Global;

public class GoogleCloudStorageService : IGoogleCloudStorageService
{
    #region Constructor

    private readonly GoogleCloudStorageConfigOptions _options;
    private readonly ILogger<GoogleCloudStorageService> _logger;
    /// <summary>
    /// Loaded once in the constructor and reused by every client and by the URL signer.
    /// </summary>
    private readonly GoogleCredential _googleCredential;

    public GoogleCloudStorageService(
        IOptions<GoogleCloudStorageConfigOptions> options,
        ILogger<GoogleCloudStorageService> logger)
    {
        _options = options.Value;
        _logger = logger;

        // A missing or unreadable key file is logged and rethrown, so the service cannot be
        // constructed without a credential.
        try
        {
            // Both branches read the same GCPStorageAuthFile, so the environment value does not
            // change which credential is loaded.
            var env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            if (env == Environments.Production)
            {
                _googleCredential = GoogleCredential.FromFile(_options.GCPStorageAuthFile);
            }
            else
            {
                _googleCredential = GoogleCredential.FromFile(_options.GCPStorageAuthFile);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message ?? "");
            throw;
        }
    }

    #endregion

    // The storage host comes from the setting GoogleCloudStorage:BaseUrl when it is set (the local stand-in).
    private StorageClient CreateClient() => new StorageClientBuilder { Credential = _googleCredential, BaseUri = _options.BaseUrl }.Build();

    public async Task<string> GetAsync(string fileNameToRead, int timeOutInMinutes = 30)
    {
        try
        {
            // Signing needs the service-account credential that sits behind the loaded credential.
            // The resulting link lets anyone holding it read the object without their own
            // credentials until it expires.
            var credential = _googleCredential.UnderlyingCredential as ServiceAccountCredential;
            var urlSigner = UrlSigner.FromServiceAccountCredential(credential);
            // With GoogleCloudStorage:BaseUrl set (the local stand-in), the signed link points at that host.
            var signOptions = UrlSigner.Options.FromDuration(TimeSpan.FromMinutes(timeOutInMinutes));
            // The scheme, host and port are all copied from BaseUrl. For example, a BaseUrl with
            // scheme http and port 4443 yields a signed link using http on port 4443.
            if (_options.BaseUrl != null) { var b = new Uri(_options.BaseUrl); signOptions = signOptions.WithScheme(b.Scheme).WithHost(b.Host).WithPort(b.Port); }
            // The template names only the bucket and the object, so the link is signed for a GET.
            // With the default timeOutInMinutes of 30, the link expires 30 minutes after signing.
            var objectUrl = await urlSigner.SignAsync(
                UrlSigner.RequestTemplate.FromBucket(_options.GoogleCloudStorageBucketName).WithObjectName(fileNameToRead),
                signOptions);

            _logger.LogInformation("Signed url obtained for file " + fileNameToRead);

            return objectUrl.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error occured while obtaining signed url for file " + fileNameToRead + ": " +
                             ex.Message);
            throw;
        }
    }

    public async Task<ExpandoObject> UploadAsync(IFormFile fileToUpload,
        string fileNameToSave)
    {
        dynamic response = new ExpandoObject();

        try
        {
            _logger.LogInformation("Uploading: file " + fileNameToSave + " to storage " +
                                   _options.GoogleCloudStorageBucketName);

            // The whole upload is buffered in memory before it is sent, so memory use grows with
            // the file size.
            await using (var memoryStream = new MemoryStream())
            {
                await fileToUpload.CopyToAsync(memoryStream);
                // Rewinding is required here. Otherwise UploadObjectAsync would start reading at
                // the end of the stream and store an empty object.
                memoryStream.Position = 0;

                using (var storage = CreateClient())
                {
                    // ContentType is taken as given from the form file. MediaLink in the result is
                    // the API download link, not a signed link.
                    var fileInformation = await storage.UploadObjectAsync(
                        _options.GoogleCloudStorageBucketName,
                        fileNameToSave,
                        fileToUpload.ContentType,
                        memoryStream);

                    _logger.LogInformation("Uploaded: file " + fileNameToSave + " to storage " +
                                           _options.GoogleCloudStorageBucketName);

                    response.StatusCode = 200;
                    response.Message = "File uploaded successfully.";
                    response.Url = fileInformation.MediaLink;
                    return response;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is reported as status 400 rather than thrown, so callers must check
            // StatusCode.
            _logger.LogError("Error while uploading file " + fileNameToSave + ": " + ex.Message);

            response.StatusCode = 400;
            response.Message = "Error while uploading file " + fileNameToSave + ": " + ex.Message;
            return response;
        }
    }

    public async Task<ExpandoObject> DeleteAsync(string fileNameToDelete)
    {
        dynamic response = new ExpandoObject();

        try
        {
            using (var storage = CreateClient())
            {
                // Deleting an object that does not exist makes the client throw, and the catch
                // turns that into a 400 response.
                await storage.DeleteObjectAsync(_options.GoogleCloudStorageBucketName, fileNameToDelete);
            }

            _logger.LogInformation("File " + fileNameToDelete + " deleted");

            response.StatusCode = 200;
            response.Message = "File " + fileNameToDelete + " deleted.";
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError("Error occured while deleting file " + fileNameToDelete + ": " + ex.Message);

            response.StatusCode = 400;
            response.Message = "Error occured while deleting file " + fileNameToDelete + ": " + ex.Message;
            return response;
        }
    }

    /// <summary>
    /// Download file from Google Cloud Storage
    /// </summary>
    public async Task<byte[]> DownloadAsync(string fileName)
    {
        // There is no try/catch here, so any download error reaches the caller. The whole object
        // is held in memory and then copied out by ToArray.
        using (var storage = CreateClient())
        {
            using (var memoryStream = new MemoryStream())
            {
                await storage.DownloadObjectAsync(
                    _options.GoogleCloudStorageBucketName,
                    fileName,
                    memoryStream);

                return memoryStream.ToArray();
            }
        }
    }

    /// <summary>
    /// Upload file to public bucket (files are publicly accessible)
    /// </summary>
    public async Task<ExpandoObject> UploadToPublicBucketAsync(IFormFile fileToUpload, string fileNameToSave)
    {
        dynamic response = new ExpandoObject();

        try
        {
            _logger.LogInformation("Uploading to public bucket: " + fileNameToSave);

            await using (var memoryStream = new MemoryStream())
            {
                await fileToUpload.CopyToAsync(memoryStream);
                memoryStream.Position = 0;

                using (var storage = CreateClient())
                {
                    // Uses the Object overload so that the target is the public bucket. No ACL is
                    // set here, so whether the object can be read depends on the bucket's own
                    // settings.
                    await storage.UploadObjectAsync(
                        new Object
                        {
                            Bucket = _options.GoogleCloudPublicBucketName,
                            Name = fileNameToSave,
                            ContentType = fileToUpload.ContentType
                        },
                        memoryStream);

                    _logger.LogInformation("File uploaded to public bucket: " + fileNameToSave);

                    response.StatusCode = 200;
                    response.Message = "File uploaded publicly.";
                    // The URL is built from the bucket and the file name rather than taken from
                    // the upload result, and the name is appended as given, without escaping.
                    response.Url = "https://storage.googleapis.com/" + _options.GoogleCloudPublicBucketName + "/" +
                                   fileNameToSave;
                    return response;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error uploading to public bucket: " + ex.Message);

            // Unlike UploadAsync, failures here are reported as 500.
            response.StatusCode = 500;
            response.Message = "Error uploading to public bucket: " + ex.Message;
            return response;
        }
    }
}
