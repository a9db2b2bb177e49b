/*
 * Wraps an Azure Blob container URL, optionally carrying a SAS query, as an IBlobStore. The
 * constructor splits the URL into container base and token once, and Client rejoins them around
 * each blob path. LookupAsync turns blob properties into BlobMetadata and request failures into
 * NotFound or Inaccessible, while DownloadToAsync passes the progress reporter straight to the
 * SDK.
 */
using System;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using log4net;

namespace Launcher.http;

internal class AzureBlobStore : IBlobStore
{
    private static readonly ILog log = LogManager.GetLogger(typeof(AzureBlobStore));

    private readonly string containerUrl;
    private readonly string? sasToken;
    
    public AzureBlobStore(string containerUrl)
    {
        var queryStart = containerUrl.IndexOf('?');
        this.containerUrl = queryStart < 0 ? containerUrl : containerUrl.Substring(0, queryStart);
        sasToken = queryStart < 0 ? null : containerUrl.Substring(queryStart + 1);
    }

    private BlobClient Client(string blobPath)
    {
        var url = containerUrl + "/" + blobPath;
        // The token is appended after the full blob path because a SAS query must follow the path.
        return new BlobClient(new Uri(sasToken == null ? url : url + "?" + sasToken));
    }

    public async Task<BlobLookup> LookupAsync(string blobPath)
    {
        try
        {
            var properties = (await Client(blobPath).GetPropertiesAsync()).Value;
            // A missing or empty MD5 yields null rather than an empty Base64 string.
            var contentHash = properties.ContentHash is { Length: > 0 }
                ? System.Convert.ToBase64String(properties.ContentHash)
                : null;
            return new BlobLookup(BlobLookupStatus.Found, new BlobMetadata(properties.LastModified.LocalDateTime,
                properties.ContentLength, contentHash, properties.ETag.ToString()));
        }
        catch (RequestFailedException e)
        {
            log.WarnFormat("Retrieving blob properties of \"{0}\" from blob store \"{1}\" failed", blobPath,
                containerUrl);
            // Only the BlobNotFound error code counts as NotFound; any other
            // RequestFailedException is reported as Inaccessible.
            if (BlobErrorCode.BlobNotFound.ToString().Equals(e.ErrorCode))
            {
                log.Info("The blob does not exist.");
                return BlobLookup.NotFound;
            }

            return BlobLookup.Inaccessible;
        }
    }

    public Task DownloadToAsync(string blobPath, string targetFile, IProgress<long>? progress)
    {
        return Client(blobPath).DownloadToAsync(targetFile, new BlobDownloadToOptions { ProgressHandler = progress });
    }
    
    public override string ToString()
    {
        // Only the container part is returned, so log messages that format the store omit the SAS
        // token.
        return containerUrl;
    }
}
