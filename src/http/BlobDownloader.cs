/*
 * Downloads the rich client, font archives, a versioned XMAX ZIP and third-party installers from
 * the IBlobStore that BlobStoreFactory picks per config, and answers metadata queries about them.
 * Each public download builds a blob path and a local target path, then hands both to Download.
 * Download looks up metadata, streams into a temp file and moves it into place, raising percent
 * progress through OnDownloadProgress. The static helpers build blob paths and fetch metadata
 * through a fresh store on every call.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using log4net;
using Launcher.data.events;
using Launcher.data.transfer;
using Launcher.util;

namespace Launcher.http;

/// <summary>
/// Downloads files from a <see cref="IBlobStore"/>.
/// </summary>
internal class BlobDownloader
{
    private static readonly ILog log = LogManager.GetLogger(typeof(BlobDownloader));

    /// <summary>
    /// Raised with whole-number percent values, and only when the value changes; the sender is the
    /// Progress&lt;long&gt; instance.
    /// </summary>
    public EventHandler OnDownloadProgress;
    
    public BlobDownloader()
    {
        // A failure is only logged, so later moves into the download directory fail and Download
        // reports Failed.
        try
        {
            Directory.CreateDirectory(Paths.PATH_DOWNLOAD);
        }
        catch (Exception e)
        {
            log.Error("Could not create path \"" + Paths.PATH_DOWNLOAD + "\"", e);
        }
    }

    public async Task<LauncherBlobInfo?> DownloadRichclient(LauncherRichclientTile tileConfig)
    {
        var store = BlobStoreFactory.Create(tileConfig);
        // A null store means the tile config is invalid, which the factory has already logged.
        if (store == null)
        {
            return null;
        }

        log.InfoFormat("Downloading Rich client with project version {0}{1} from {2}", tileConfig.ProjectVersion,
            string.IsNullOrWhiteSpace(tileConfig.DerivativeVersion)
                ? ""
                : " and derivative version " + tileConfig.DerivativeVersion, store);

        // The local file takes the RichclientName, which is also the last segment of the blob
        // path.
        var downloadPath = $"{Paths.PATH_DOWNLOAD}{Path.DirectorySeparatorChar}{tileConfig.RichclientName}";
        // Info is null unless the status is Downloaded, so NotFound and Failed both come back as
        // null.
        return (await Download(store, GetRichclientBlobPath(tileConfig), downloadPath, "Rich client")).Info;
    }

    public async Task<LauncherBlobInfo?> DownloadFontsZip(string blobPath, LauncherRichclientTile tileConfig)
    {
        var store = BlobStoreFactory.Create(tileConfig);
        if (store == null)
        {
            return null;
        }

        // The blob path is reused as the path relative to the download directory.
        var downloadPath = $"{Paths.PATH_DOWNLOAD}{Path.DirectorySeparatorChar}{blobPath}";
        return (await Download(store, blobPath, downloadPath, "fonts")).Info;
    }

    public async Task<BlobDownloadResult> DownloadXmax(LauncherRichclientTile tileConfig)
    {
        // Only the first allowed version is downloaded, and an empty array fails before any store
        // is created.
        if (tileConfig.AllowedXmaxVersions.Length == 0)
        {
            log.Error("AllowedXmaxVersions is empty.");
            return new BlobDownloadResult(BlobDownloadStatus.Failed, null);
        }
        
        var version = tileConfig.AllowedXmaxVersions[0];
        // CreateXmaxStore never returns null, so no null check is needed here.
        var store = BlobStoreFactory.CreateXmaxStore(tileConfig);
        log.InfoFormat("Downloading XMAX {0} from {1}", version, store);
        var downloadPath =
            $"{Paths.PATH_DOWNLOAD}{Path.DirectorySeparatorChar}{string.Format(LauncherConstants.XMAX_ZIP_NAME, version)}";
        // Unlike the other downloads, this returns the full result, so callers can tell NotFound
        // apart from Failed.
        return await Download(store, GetXmaxBlobPath(tileConfig, version), downloadPath, "XMAX");
    }

    public async Task<LauncherBlobInfo?> DownloadThirdPartySoftware(ThirdPartySoftware software, string targetDir)
    {
        var store = BlobStoreFactory.Create(software);
        var blobPath = GetThirdPartySoftwareBlobPath(software);
        // Both helpers log their own error before returning null.
        if (store == null || blobPath == null)
        {
            return null;
        }

        log.InfoFormat("Downloading third party software {0} from {1}", software.Id, store);
        var downloadPath = $"{targetDir}{Path.DirectorySeparatorChar}{software.DownloadFileName}";
        return (await Download(store, blobPath, downloadPath, "third party software " + software.Id)).Info;
    }

    public static async Task<BlobMetadata?> GetRichclientMetadata(LauncherRichclientTile tileConfig)
    {
        // Every metadata query creates a store and performs a lookup; the result is null when the
        // store is invalid or the blob is missing or inaccessible.
        return await GetMetadata(GetRichclientBlobPath(tileConfig), tileConfig);
    }

    public static async Task<DateTime?> GetLastModified(string blobPath, LauncherRichclientTile tileConfig)
    {
        return (await GetMetadata(blobPath, tileConfig))?.LastModified;
    }

    public static async Task<string?> GetContentHash(string blobPath, LauncherRichclientTile tileConfig)
    {
        return (await GetMetadata(blobPath, tileConfig))?.ContentHash;
    }

    /// <summary>
    /// Gets the E-Tag or, if there is none, a replacement such as date of last modification + size.
    /// </summary>
    public static async Task<string?> GetETag(ThirdPartySoftware software)
    {
        var store = BlobStoreFactory.Create(software);
        var blobPath = GetThirdPartySoftwareBlobPath(software);
        if (store == null || blobPath == null)
        {
            log.ErrorFormat("Third party software {0} cannot be downloaded: no blob store or blob path", software.Id);
            return null;
        }
        var blobLookup = await store.LookupAsync(blobPath);
        if (blobLookup.Metadata == null)
        {
            log.ErrorFormat("Third party software {0} cannot be downloaded: \"{1}\" in blob store {2} is {3}", software.Id, blobPath, store, blobLookup.Status == BlobLookupStatus.NotFound ? "missing" : "inaccessible");
            return null;
        }
        if (blobLookup.Metadata.ETag != null)
        {
            return blobLookup.Metadata.ETag;
        }
        // Fallback example: a blob of 1024 bytes gives "lm:" followed by its UTC round-trip
        // timestamp, then ";len:1024".
        if (blobLookup.Metadata.LastModified is {} lastModified && blobLookup.Metadata.ContentLength is {} contentLength)
        {
            var eTag = $"lm:{lastModified.ToUniversalTime():o};len:{contentLength}";
            log.WarnFormat("No ETag for third party software {0} in blob store {1}, using \"{2}\" instead", software.Id, store, eTag);
            return eTag;
        }
        log.ErrorFormat("Third party software {0} cannot be downloaded: \"{1}\" in blob store {2} has neither ETag nor last modification time and size", software.Id, blobPath, store);
        return null;
    }

    private static async Task<BlobMetadata?> GetMetadata(string blobPath, LauncherRichclientTile tileConfig)
    {
        var store = BlobStoreFactory.Create(tileConfig);
        return store == null ? null : (await store.LookupAsync(blobPath)).Metadata;
    }

    internal static string GetRichclientBlobPath(LauncherRichclientTile tileConfig)
    {
        // With ProjectVersion "1.2" and client "rc.zip", a blank derivative gives "1.2/rc.zip",
        // while derivative "d1" gives "1.2/d1/rc.zip".
        return string.IsNullOrWhiteSpace(tileConfig.DerivativeVersion)
            ? tileConfig.ProjectVersion + "/" + tileConfig.RichclientName
            : $"{tileConfig.ProjectVersion}/{tileConfig.DerivativeVersion}/{tileConfig.RichclientName}";
    }

    internal static string GetXmaxBlobPath(LauncherRichclientTile tileConfig, string xmaxVersion)
    {
        var path = xmaxVersion + "/" + string.Format(LauncherConstants.XMAX_ZIP_NAME, xmaxVersion);
        // S3 keeps the ZIP under an "xmax/" prefix. For Azure, CreateXmaxStore already points at a
        // separate container, so the path starts at the version folder.
        return BlobStoreFactory.IsS3(tileConfig.BlobProvider) ? "xmax/" + path : path;
    }

    internal static string? GetThirdPartySoftwareBlobPath(ThirdPartySoftware software)
    {
        var isS3 = BlobStoreFactory.IsS3(software.BlobProvider);
        // For S3, BlobPath wins and AzureBlobPath is only a fallback when BlobPath is blank; for
        // Azure, AzureBlobPath is always used.
        var path = isS3 && !string.IsNullOrWhiteSpace(software.BlobPath)
            ? software.BlobPath
            : software.AzureBlobPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            log.ErrorFormat("Blob path of software {0} is missing", software.Id);
            return null;
        }

        // Leading slashes are stripped for S3 because IBlobStore paths must not start with one.
        return isS3 ? path.TrimStart('/') : path;
    }

    private async Task<BlobDownloadResult> Download(IBlobStore store, string blobPath, string downloadPath, string description)
    {
        // Declared outside the try so that finally can remove the temp file on every exit path.
        string? tempDownloadFile = null;
        try
        {
            log.DebugFormat("Downloading {0} \"{1}\" from {2}", description, blobPath, store);
            // The lookup supplies the size for progress and the LastModified and ETag for the
            // result; a missing blob maps to NotFound and an inaccessible one to Failed.
            var lookup = await store.LookupAsync(blobPath);
            if (lookup.Metadata == null)
            {
                log.ErrorFormat("Could not find {0} \"{1}\" in blob store {2}", description, blobPath, store);
                return new BlobDownloadResult(lookup.Status == BlobLookupStatus.NotFound
                    ? BlobDownloadStatus.NotFound
                    : BlobDownloadStatus.Failed, null);
            }

            // Writing to a temp file first means a partial download never replaces an existing
            // file at downloadPath.
            tempDownloadFile = CreateTempFile();
            await store.DownloadToAsync(blobPath, tempDownloadFile, CreateProgressHandler(lookup.Metadata.ContentLength));
            log.InfoFormat("Downloaded {0} to \"{1}\"", description, tempDownloadFile);

            log.InfoFormat("Moving download \"{0}\" to \"{1}\"", tempDownloadFile, downloadPath);
            // Overwrites an earlier download; after the move the temp path no longer exists, and
            // File.Delete in finally does nothing for a missing file.
            File.Move(tempDownloadFile, downloadPath, overwrite: true);

            return new BlobDownloadResult(BlobDownloadStatus.Downloaded,
                new LauncherBlobInfo(downloadPath, lookup.Metadata.LastModified, lookup.Metadata.ETag));
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being turned into Failed.
            throw;
        }
        catch (Exception e)
        {
            log.Error("Downloading " + description + " from blob store \"" + store + "\" failed", e);
            return new BlobDownloadResult(BlobDownloadStatus.Failed, null);
        }
        finally
        {
            if (tempDownloadFile != null)
                File.Delete(tempDownloadFile);
        }
    }

    private Progress<long>? CreateProgressHandler(long? contentLength)
    {
        // A null or non-positive size disables progress, which also rules out dividing by zero.
        if (contentLength is not { } totalBytes || totalBytes <= 0)
        {
            log.Warn("The size of the download is unknown, no download progress is shown");
            return null;
        }
        var progressHandler = new Progress<long>();
        long lastProgress = 0;

        progressHandler.ProgressChanged += (s, downloadedBytes) =>
        {
            // Example: 512 of 2048 bytes gives 25; Convert.ToInt32 rounds halves to even.
            var progress = Convert.ToInt32(Convert.ToDouble(downloadedBytes) / Convert.ToDouble(totalBytes) * 100);

            // lastProgress is captured per handler, so each download suppresses repeated percent
            // values on its own.
            if (progress != lastProgress)
            {
                lastProgress = progress;
                OnDownloadProgress?.Invoke(progressHandler,
                    new DownloadProgressEventArgs(progress));
            }
        };

        return progressHandler;
    }

    private static string CreateTempFile()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // The empty file is created and closed at once, reserving the random path before the store
        // writes to it.
        File.Create(path).Dispose();
        return path;
    }
}
