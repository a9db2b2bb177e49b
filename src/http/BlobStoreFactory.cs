using System;
using log4net;
using Launcher.data.persistent;
using Launcher.data.transfer;
using Launcher.util;

namespace Launcher.http;

/// <summary>
/// Creates <see cref="IBlobStore"/> based on a tile config or a software.
/// </summary>
internal static class BlobStoreFactory
{
    private static readonly ILog log = LogManager.GetLogger(typeof(BlobStoreFactory));

    /// <summary>
    /// Provider name for files stored in S3.
    /// </summary>
    public const string PROVIDER_S3 = "s3";

    /// <summary>
    /// Endpoint at COSIMA to download files from S3 via redirect.
    /// </summary>
    public const string DOWNLOAD_ENDPOINT = "/launcherDownload";
    
    /// <summary>
    /// Comparison ignores case, and a null provider yields false, so anything other than "s3" is
    /// treated as Azure.
    /// </summary>
    public static bool IsS3(string blobProvider)
    {
        return PROVIDER_S3.Equals(blobProvider, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates the <see cref="IBlobStore"/> for files of the given tile config.
    /// </summary>
    /// <param name="tile">Tile config with files in Azure or S3.</param>
    /// <returns>The created store or <c>null</c> if the tile config is not valid.</returns>
    public static IBlobStore? Create(LauncherRichclientTile tile)
    {
        if (IsS3(tile.BlobProvider))
        {
            return CreateCosimaS3RedirectStore();
        }

        var sasUrl = tile.BlobSasUrl;
        // A SAS URL without '?' carries no token query, so it is rejected and logged instead of
        // building a store that cannot authorize.
        if (sasUrl == null || !sasUrl.Contains('?'))
        {
            log.ErrorFormat("Invalid format of blobSasUrl: \"{0}\"", sasUrl);
            return null;
        }

        return new AzureBlobStore(sasUrl);
    }

    /// <summary>
    /// Creates the <see cref="IBlobStore"/> for the XMAX ZIP based on the tile config.
    /// </summary>
    public static IBlobStore CreateXmaxStore(LauncherRichclientTile tile)
    {
        // Never returns null: the Azure branch ignores the tile's own SAS URL and always uses the
        // fixed XMAX URL.
        return IsS3(tile.BlobProvider)
            ? CreateCosimaS3RedirectStore()
            : new AzureBlobStore(LauncherConstants.XMAX_BLOB_SAS_URL);
    }

    /// <summary>
    /// Creates the <see cref="IBlobStore"/> for the given third-party software.
    /// </summary>
    /// <param name="software">Third-party software.</param>
    /// <returns>The created store or <c>null</c> if the software is not valid.</returns>
    public static IBlobStore? Create(ThirdPartySoftware software)
    {
        if (IsS3(software.BlobProvider))
        {
            return CreateCosimaS3RedirectStore();
        }

        if (string.IsNullOrWhiteSpace(software.AzureStorageAccount) || string.IsNullOrWhiteSpace(software.AzureBlobContainer))
        {
            log.ErrorFormat("Azure storage account or container of software {0} is missing", software.Id);
            return null;
        }

        // The container is appended after the formatted account URL with one slash, e.g. account
        // "acct", container "files" gives "<template with acct>/files".
        var url = string.Format(LauncherConstants.AZURE_STORAGE_URL_TEMPLATE, software.AzureStorageAccount) + "/" +
                  software.AzureBlobContainer;
        // A null token leaves the URL without a query, but an empty token still appends a bare
        // "?".
        return new AzureBlobStore(software.AzureSasToken == null ? url : url + "?" + software.AzureSasToken);
    }
    
    private static CosimaS3RedirectBlobStore CreateCosimaS3RedirectStore()
    {
        // The server URL is read from the launcher state each time a store is created, not cached
        // in the factory.
        return new CosimaS3RedirectBlobStore(LauncherState.Instance.CosimaServerUrl + DOWNLOAD_ENDPOINT);
    }
}
