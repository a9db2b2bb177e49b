/*
 * Integration tests for installing third-party software and for fetching XMAX files and licences,
 * run against the shared Cosima server fixture. Each test signs in first, registers blobs on the
 * fixture through Software or AddDownload, and records earlier installations in
 * LauncherState.Instance through Record. It then checks what ThirdPartyInstaller, BlobDownloader
 * and LauncherHttpClient return. The fixture and the launcher state are shared, and each test uses
 * its own software ids.
 */
using Launcher.authentication;
using Launcher.data.persistent;
using Launcher.data.transfer;
using Launcher.http;
using Launcher.util;
using Xunit;

namespace Launcher.Tests;

/// <summary>
/// Being in the Cosima collection gives these tests the same server fixture, and xUnit runs them
/// one after another rather than in parallel.
/// </summary>
[Collection(CosimaCollection.Name)]
public class ThirdPartyAndXmaxTests(CosimaServerFixture cosima)
{
    /// <summary>
    /// Registers a random 16-byte zip at thirdparty/{id}/{id}.zip and returns a descriptor whose
    /// BlobPath points at it. The uninstall command writes {id}-uninstalled.txt into the parent of
    /// its working folder, where the install test looks for it.
    /// </summary>
    private ThirdPartySoftware Software(string id, string installCommand)
    {
        cosima.AddDownload($"thirdparty/{id}/{id}.zip", Guid.NewGuid().ToByteArray());
        return new ThirdPartySoftware
        {
            Id = id,
            BlobProvider = "s3",
            BlobPath = $"/thirdparty/{id}/{id}.zip",
            DownloadFileName = $"{id}.zip",
            InstallCommand = installCommand,
            UninstallCommand = $"echo {id} > ../{id}-uninstalled.txt"
        };
    }

    /// <summary>
    /// Stores an installation entry as if a version had been installed earlier. The ETag is the
    /// version marker that is compared with the server's current one.
    /// </summary>
    private static void Record(string id, string etag, string? uninstallCommand = null)
    {
        LauncherState.Instance.AddOrUpdateThirdPartySoftwareInstallation(new ThirdPartyInstallation
        {
            Id = id, InstallDate = DateTime.Now, DownloadFileEtag = etag, UninstallCommand = uninstallCommand
        });
    }

    [Fact]
    public async Task PendingSoftwareIsWhatIsNotInstalledInItsCurrentVersion()
    {
        await cosima.SignIn();
        ThirdPartySoftware outdated = Software("outdated", "true");
        ThirdPartySoftware current = Software("current", "true");
        ThirdPartySoftware fresh = Software("fresh", "true");
        // The quoted "old" ETag differs from the server's, so outdated counts as pending. current
        // gets the server's real ETag and is up to date, and fresh has no record at all.
        Record("outdated", "\"old\"");
        Record("current", (await BlobDownloader.GetETag(current))!);

        List<ThirdPartySoftware> pending = await new ThirdPartyInstaller().ObtainPendingThirdPartySoftware([outdated, current, fresh]);

        // Assert.Equal compares in order, so the result must keep the input order with current
        // removed.
        Assert.Equal(["outdated", "fresh"], pending.Select(software => software.Id));
    }

    [Fact]
    public async Task InstallingUninstallsThePreviousVersionThenRunsTheInstallCommandInItsFolder()
    {
        await cosima.SignIn();
        // The command succeeds only if the old version's uninstall marker exists in the parent
        // folder and tool.zip was downloaded into the working folder. This proves the uninstall
        // ran first and that the install ran inside the tool folder.
        ThirdPartySoftware tool = Software("tool", "test -f ../tool-uninstalled.txt && test -f tool.zip && echo ok > installed.txt");
        // A non-zero exit code makes this an install failure, so broken must be missing from the
        // returned list.
        ThirdPartySoftware broken = Software("broken", "exit 3");
        string toolFolder = Path.Combine(Paths.PATH_THIRDPARTY, "tool");
        Directory.CreateDirectory(toolFolder);
        Record("tool", "\"old\"", tool.UninstallCommand);

        List<ThirdPartyInstallation> installed = await new ThirdPartyInstaller().InstallThirdPartySoftware([tool, broken]);

        ThirdPartyInstallation installation = Assert.Single(installed);
        Assert.Equal("tool", installation.Id);
        Assert.Equal(await BlobDownloader.GetETag(tool), installation.DownloadFileEtag);
        Assert.Equal(tool.UninstallCommand, installation.UninstallCommand);
        Assert.True(File.Exists(Path.Combine(toolFolder, "installed.txt")));

        byte[] content = File.ReadAllBytes(Path.Combine(toolFolder, "tool.zip"));
        // Downloading into a folder that does not exist yields null. The next assertion checks
        // that no file with the same bytes is left behind in the temp folder.
        Assert.Null(await new BlobDownloader().DownloadThirdPartySoftware(tool, Path.Combine(toolFolder, "missing")));
        Assert.DoesNotContain(new DirectoryInfo(Path.GetTempPath()).EnumerateFiles(),
            file => file.Length == content.Length && File.ReadAllBytes(file.FullName).SequenceEqual(content));
    }

    [Fact]
    public async Task XmaxIsDownloadedThroughCosimaForTheFirstAllowedVersion()
    {
        await cosima.SignIn();
        byte[] content = Guid.NewGuid().ToByteArray();
        // Only 10.0.2 exists on the server, and it is the first entry in AllowedXmaxVersions.
        cosima.AddDownload("xmax/10.0.2/XMAX-10.0.2.zip", content);
        var tile = new LauncherRichclientTile { Label = "DORDAVIO", BlobProvider = "s3", RichclientName = "dordavio.zip", AllowedXmaxVersions = ["10.0.2", "10.0.1"] };

        BlobDownloadResult download = await new BlobDownloader().DownloadXmax(tile);

        Assert.Equal(BlobDownloadStatus.Downloaded, download.Status);
        Assert.Equal(content, File.ReadAllBytes(download.Info!.DownloadPath));
        // When no allowed version exists on the server, the status is NotFound rather than an
        // exception.
        tile.AllowedXmaxVersions = ["9.9.9"];
        Assert.Equal(BlobDownloadStatus.NotFound, (await new BlobDownloader().DownloadXmax(tile)).Status);
    }

    [Fact]
    public async Task TheServerHasNoXmaxLicense()
    {
        await cosima.SignIn();
        string token = OidcUserAuthentication.Instance.AccessToken;

        // The fixture serves no XMAX licence. GetXmaxLicense throws with the formatted not-found
        // text, while GetXmaxLicenseInfo returns null, and the token "expired" is rejected with
        // ResourceAccessNotAllowedException.
        var exception = await Assert.ThrowsAsync<LoadingXmaxLicenseException>(() => LauncherHttpClient.GetXmaxLicense("10.0.2", token));
        Assert.Equal(string.Format(Properties.Resources.ErrorWhileLoadingXmaxLicenseNotFoundText, "10.0.2"), exception.Message);
        Assert.Null(await LauncherHttpClient.GetXmaxLicenseInfo("10.0.2", token));
        await Assert.ThrowsAsync<ResourceAccessNotAllowedException>(() => LauncherHttpClient.GetXmaxLicense("10.0.2", "expired"));
    }
}
