/*
 * Holds Google Cloud Storage settings: an auth file, two bucket names and a base URL, all
 * optional.
 */
using Microsoft.Extensions.Options;

namespace obnora.Utils.GoogleStorage;
public class GoogleCloudStorageConfigOptions
{
    public string? GCPStorageAuthFile { get; set; }
    public string? GoogleCloudStorageBucketName { get; set; }
    public string? GoogleCloudPublicBucketName { get; set; }
    public string? BaseUrl { get; set; }
}
