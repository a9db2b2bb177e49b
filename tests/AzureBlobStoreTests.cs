using System.Security.Cryptography;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Launcher.data.transfer;
using Launcher.http;
using Launcher.util;
using Xunit;

namespace Launcher.Tests;

/// <summary>
/// Against Azurite, the stand-in for Azure Blob Storage that tests/run starts.
/// </summary>
public class AzureBlobStoreTests
{
    // Azurite's documented development account
    private const string ACCOUNT_KEY = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    [Fact]
    public async Task ARichClientInAzureIsFoundDescribedAndDownloaded()
    {
        string endpoint = Environment.GetEnvironmentVariable("DORDAVIO_TEST_AZURITE_BLOB_ENDPOINT")
            ?? throw new InvalidOperationException("Azurite is not running: run the tests with tests/run");
        var container = new BlobServiceClient($"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={ACCOUNT_KEY};BlobEndpoint={endpoint};")
            .GetBlobContainerClient("richclients-" + Guid.NewGuid().ToString("N"));
        await container.CreateAsync();
        byte[] content = RandomNumberGenerator.GetBytes(5000);
        await container.GetBlobClient("25.5.0/dordavio-25.5.0.zip").UploadAsync(new BinaryData(content));
        var tile = new LauncherRichclientTile
        {
            Label = "DORDAVIO",
            BlobSasUrl = container.GenerateSasUri(BlobContainerSasPermissions.Read, DateTimeOffset.UtcNow.AddHours(1)).ToString(),
            ProjectVersion = "25.5.0",
            RichclientName = "dordavio-25.5.0.zip"
        };

        BlobMetadata? metadata = await BlobDownloader.GetRichclientMetadata(tile);
        LauncherBlobInfo? info = await new BlobDownloader().DownloadRichclient(tile);

        Assert.NotNull(metadata);
        Assert.Equal(Convert.ToBase64String(MD5.HashData(content)), metadata.ContentHash);
        Assert.False(string.IsNullOrEmpty(metadata.ETag));
        Assert.NotNull(metadata.LastModified);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(Paths.PATH_DOWNLOAD, "dordavio-25.5.0.zip")));
        Assert.Equal(metadata.LastModified, info!.LastModified);
        Assert.Equal(BlobLookupStatus.NotFound, (await BlobStoreFactory.Create(tile)!.LookupAsync("25.5.0/missing.zip")).Status);
    }
}
