/*
 * Tests loading the launcher tiles and downloading the rich client against the shared Cosima
 * fixture. LoadTiles asks for the English tiles with the signed-in access token. The tests check
 * that the tiles are deserialised into their types, how missing or expired tokens and an
 * unlicensed server are reported, and that a download reports progress and last-modified metadata.
 * They rely on the fixture's tile order: the web tile at index 0 and the rich client at index 1.
 */
using Launcher.authentication;
using Launcher.data.events;
using Launcher.data.transfer;
using Launcher.http;
using Launcher.util;
using Xunit;

namespace Launcher.Tests;

[Collection(CosimaCollection.Name)]
public class TilesAndDownloadTests(CosimaServerFixture cosima)
{
    private async Task<LauncherTilesResult> LoadTiles()
    {
        return await LauncherHttpClient.GetLauncherTiles(cosima.CosimaUrl + "/launcherTiles?lang=en", OidcUserAuthentication.Instance.AccessToken);
    }

    [Fact]
    public async Task TheTilesAreTypedAndComeWithTheThirdPartySoftware()
    {
        await cosima.SignIn();

        LauncherTilesResult result = await LoadTiles();

        var webTile = Assert.IsType<LauncherWebTile>(result.Tiles[0]);
        Assert.Equal(cosima.ServerAddress + "/cmsweb", webTile.Url);
        var richclientTile = Assert.IsType<LauncherRichclientTile>(result.Tiles[1]);
        Assert.Equal(TileType.RICHCLIENT, richclientTile.Type);
        Assert.Equal("dordavio-25.5.0", richclientTile.RichclientNameWithoutExtension);
        Assert.Equal(["10.0.2"], richclientTile.AllowedXmaxVersions);
        Assert.Equal("pdf-tools", Assert.Single(result.ThirdPartySoftware).Id);
    }

    [Fact]
    public async Task TilesNeedAnAccessToken()
    {
        // An empty token gives a generic LoadingTilesException, while the token "expired" gives
        // ResourceAccessNotAllowedException.
        await Assert.ThrowsAsync<LoadingTilesException>(() => LauncherHttpClient.GetLauncherTiles(cosima.CosimaUrl + "/launcherTiles?lang=en", ""));
        await Assert.ThrowsAsync<ResourceAccessNotAllowedException>(() => LauncherHttpClient.GetLauncherTiles(cosima.CosimaUrl + "/launcherTiles?lang=en", "expired"));
    }

    [Fact]
    public async Task AnUnlicensedServerOffersTheLicenseUpdate()
    {
        await cosima.SignIn();
        // This changes the shared fixture, so the finally block puts the licence back for the
        // other tests in the collection.
        cosima.Settings.Licensed = false;
        try
        {
            var exception = await Assert.ThrowsAsync<LoadingTilesException>(LoadTiles);
            Assert.True(exception.CanUpdateLicense);
        }
        finally
        {
            cosima.Settings.Licensed = true;
        }
    }

    [Fact]
    public async Task TheRichClientIsDownloadedThroughCosimaWithProgress()
    {
        await cosima.SignIn();
        var richclientTile = (LauncherRichclientTile)(await LoadTiles()).Tiles[1];
        byte[] content = new byte[300_000];
        // Random content lets the byte comparison prove the file came from this download.
        Random.Shared.NextBytes(content);
        string served = cosima.AddDownload("25.5.0/dordavio-25.5.0.zip", content);
        var progress = new List<long>();
        var downloader = new BlobDownloader
        {
            OnDownloadProgress = (_, args) => { lock (progress) progress.Add(((DownloadProgressEventArgs)args).ProgressPercent); }
        };

        LauncherBlobInfo? info = await downloader.DownloadRichclient(richclientTile);

        Assert.NotNull(info);
        Assert.Equal(Path.Combine(Paths.PATH_DOWNLOAD, "dordavio-25.5.0.zip"), info.DownloadPath);
        Assert.Equal(content, File.ReadAllBytes(info.DownloadPath));
        // The 100% report may come after DownloadRichclient returns, so the test polls up to 50
        // times 20 ms, about one second.
        for (int i = 0; i < 50 && !progress.Contains(100); i++)
        {
            await Task.Delay(20);
        }
        Assert.Contains(100, progress);
        DateTime lastModified = File.GetLastWriteTimeUtc(served);
        // The expected value is the file's write time cut down to whole seconds, for example
        // 12:00:05.7 becomes 12:00:05.
        Assert.Equal(lastModified.AddTicks(-(lastModified.Ticks % TimeSpan.TicksPerSecond)), info.LastModified!.Value.ToUniversalTime());
        Assert.Equal(info.LastModified, (await BlobDownloader.GetRichclientMetadata(richclientTile))!.LastModified);
    }

    [Fact]
    public async Task AMissingRichClientIsNoDownload()
    {
        await cosima.SignIn();
        var richclientTile = (LauncherRichclientTile)(await LoadTiles()).Tiles[1];
        // A name that is not on the server makes DownloadRichclient return null instead of
        // throwing.
        richclientTile.RichclientName = "missing.zip";

        Assert.Null(await new BlobDownloader().DownloadRichclient(richclientTile));
    }
}
