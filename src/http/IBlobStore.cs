using System;
using System.Threading.Tasks;
using log4net;

namespace Launcher.http;

/// <summary>
/// Base interface for blob stores that support common operations on Azure Blobs and S3 objects.
/// </summary>
internal interface IBlobStore
{
    /// <summary>
    /// Looks up the blob at the given path and returns its status and, if found, its metadata.
    /// </summary>
    /// <param name="blobPath">Path of blob without leading slash.</param>
    public Task<BlobLookup> LookupAsync(string blobPath);

    /// <summary>
    /// Downloads the blob at the given path to a local file.
    /// </summary>
    /// <param name="blobPath">Path of blob without leading slash.</param>
    /// <param name="targetFile">Path of local file to write.</param>
    /// <param name="progress">Reporter of download progress in bytes.</param>
    public Task DownloadToAsync(string blobPath, string targetFile, IProgress<long>? progress);
}

/// <summary>
/// Metadata is only set for Found. NotFound and Inaccessible are shared instances with null
/// metadata, and record equality is by value.
/// </summary>
public record BlobLookup(BlobLookupStatus Status, BlobMetadata? Metadata = null)
{
    /// <summary>
    /// Result for a blob that does not exist.
    /// </summary>
    public static readonly BlobLookup NotFound = new(BlobLookupStatus.NotFound);
    
    /// <summary>
    /// Result for an inaccessible blob, e.g. because accessing results in an error.
    /// </summary>
    public static readonly BlobLookup Inaccessible = new(BlobLookupStatus.Inaccessible);
}

/// <summary>
/// Every field may be null when the server omits the header. The S3 redirect store fills
/// ContentHash with the unquoted ETag and ETag with the raw header value.
/// </summary>
public record BlobMetadata(DateTime? LastModified, long? ContentLength, string? ContentHash, string? ETag);
