/*
 * Implements the blob store against an HTTP download endpoint that redirects to S3, sending the
 * current bearer access token with every request. Blob paths are escaped segment by segment and
 * appended to the endpoint URL. LookupAsync sends a one-byte ranged GET and reads size,
 * Last-Modified and ETag from the response headers. DownloadToAsync streams the full body into a
 * file in 80 KB chunks, reporting cumulative bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Launcher.authentication;
using log4net;

namespace Launcher.http;

/// <summary>
/// Implementation of <see cref="IBlobStore"/> that uses the redirect endpoint of COSIMA.
/// </summary>
internal class CosimaS3RedirectBlobStore : IBlobStore
{
    private static readonly ILog log = LogManager.GetLogger(typeof(CosimaS3RedirectBlobStore));

    private readonly string downloadUrl;

    public CosimaS3RedirectBlobStore(string downloadUrl)
    {
        // Trailing slashes are trimmed so that joining with "/" leaves exactly one separator.
        this.downloadUrl = downloadUrl.TrimEnd('/');
    }

    private HttpRequestMessage CreateRequest(string blobPath)
    {
        // Segments are escaped one at a time so '/' stays a separator: "a b/c#d.zip" becomes
        // "a%20b/c%23d.zip".
        var escapedBlobPath = string.Join("/", blobPath.Split('/').Select(Uri.EscapeDataString));
        return new HttpRequestMessage(HttpMethod.Get, downloadUrl + "/" + escapedBlobPath)
            {Headers = {Authorization = new AuthenticationHeaderValue("Bearer", OidcUserAuthentication.Instance.AccessToken)}};
    }

    public async Task<BlobLookup> LookupAsync(string blobPath)
    {
        try
        {
            // Get properties via GET + Range bytes=0-0 instead of HEAD because the redirect from COSIMA to S3 does not
            // work with HEAD.
            using var request = CreateRequest(blobPath);
            // Asking for byte 0 only lets a 206 response carry the total size in Content-Range
            // without transferring the body.
            request.Headers.Range = new RangeHeaderValue(0, 0);
            using var response =
                await LauncherHttpClient.HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                log.InfoFormat("The file \"{0}\" does not exist or is not released by COSIMA ({1})", blobPath, downloadUrl);
                return BlobLookup.NotFound;
            }

            if (!response.IsSuccessStatusCode)
            {
                log.WarnFormat("Retrieving properties of \"{0}\" failed: {1} {2}", blobPath, (int) response.StatusCode,
                    response.ReasonPhrase);
                return BlobLookup.Inaccessible;
            }

            // "bytes 0-0/1048576" yields 1048576; if the server ignores the range and answers 200,
            // Content-Length is already the full size. Either value can be null, which disables
            // progress.
            var contentLength = response.StatusCode == HttpStatusCode.PartialContent
                ? response.Content.Headers.ContentRange?.Length
                : response.Content.Headers.ContentLength;
            var lastModified = response.Content.Headers.LastModified?.LocalDateTime;
            var eTag = response.Headers.ETag?.Tag;
            // Missing headers are only logged; the lookup still reports Found, with nulls in the
            // metadata.
            if (lastModified == null || eTag == null)
            {
                log.WarnFormat("Response for \"{0}\" is missing headers: Last-Modified {1}, ETag {2}", blobPath,
                    lastModified?.ToString("o") ?? "missing", eTag ?? "missing");
            }

            // Content-MD5 does not work with S3 multipart uploads. All blobs are uploaded as multipart.
            return new BlobLookup(BlobLookupStatus.Found,
                new BlobMetadata(lastModified, contentLength, eTag?.Trim('"'), eTag));
        }
        catch (HttpRequestException e)
        {
            // Only HttpRequestException is turned into Inaccessible; other exceptions propagate.
            log.WarnFormat("Retrieving properties of \"{0}\" failed: {1}", blobPath, e.Message);
            return BlobLookup.Inaccessible;
        }
    }

    public async Task DownloadToAsync(string blobPath, string targetFile, IProgress<long>? progress)
    {
        using var request = CreateRequest(blobPath);
        using var response =
            await LauncherHttpClient.HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // A non-success status throws here, and Download in BlobDownloader reports that as Failed.
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var target = File.Create(targetFile);
        var buffer = new byte[81920];
        long total = 0;
        int n;
        // Progress receives the running total, not the chunk size, matching the percent
        // computation in BlobDownloader.
        while ((n = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, n));
            total += n;
            progress?.Report(total);
        }
    }

    public override string ToString()
    {
        // Used wherever the store is formatted into log messages.
        return downloadUrl;
    }
}
