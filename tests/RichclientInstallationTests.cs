using System.IO.Compression;
using Launcher.data.persistent;
using Launcher.util;
using Xunit;

namespace Launcher.Tests;

public class RichclientInstallationTests
{
    private const string PLUGIN_CUSTOMIZATION = "plugin_customization.ini";

    private static string CreateRichclientZip(params string[] plugins)
    {
        string zipFile = Path.Combine(TestEnvironment.DataDirectory, Guid.NewGuid().ToString("N") + ".zip");
        using ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create);
        zip.CreateEntry("dordavio.exe");
        foreach (string plugin in plugins)
        {
            using var writer = new StreamWriter(zip.CreateEntry($"plugins/{plugin}/{PLUGIN_CUSTOMIZATION}").Open());
            writer.Write("# customization\nde.dordavio.cosima.ui/cmshost=old.example.com\n");
        }
        return zipFile;
    }

    private static Dictionary<string, string> ReadIni(string file)
    {
        return File.ReadAllLines(file).Where(line => line.Contains('='))
            .ToDictionary(line => line.Split('=')[0].Trim(), line => line.Split('=', 2)[1].Trim());
    }

    [Fact]
    public async Task TheRichClientIsUnpackedConfiguredAndRecordedForTheServer()
    {
        const string cosimaUrl = "https://cosima.example.com:8443/cmsweb";
        string zipFile = CreateRichclientZip("de.dordavio.cosima.ui_25.5.0", "de.dordavio.help_25.5.0", "de.dordavio.cosima.go_25.5.0", "org.eclipse.ui_3.0");
        string installationHash = TileUtils.GenerateInstallationHash("dordavio-25.5.0", cosimaUrl);
        LauncherState.Instance.CosimaServerUrl = cosimaUrl;

        string path = await ZipUtils.ExtractZip(zipFile, Paths.GetInstallationPath(installationHash));
        Assert.True(RichclientPatcher.SetConnectionSettings(path, cosimaUrl.Split("/cmsweb")[0]));
        LauncherState.Instance.AddRichclientInstallation("dordavio-25.5.0", installationHash, new DateTime(2026, 12, 1));

        Assert.True(File.Exists(Path.Combine(path, "dordavio.exe")));
        var settings = ReadIni(Path.Combine(path, "plugins", "de.dordavio.cosima.ui_25.5.0", PLUGIN_CUSTOMIZATION));
        Assert.Equal("cosima.example.com", settings["de.dordavio.cosima.ui/cmshost"]);
        Assert.Equal("8443", settings["de.dordavio.cosima.ui/cmsport"]);
        Assert.Equal("true", settings["de.dordavio.cosima.ui/cmshttps"]);
        Assert.Equal("true", settings["de.dordavio.cosima.ui/autologin"]);
        foreach (string untouched in new[] { "de.dordavio.help_25.5.0", "de.dordavio.cosima.go_25.5.0" })
        {
            Assert.Equal("old.example.com", ReadIni(Path.Combine(path, "plugins", untouched, PLUGIN_CUSTOMIZATION))["de.dordavio.cosima.ui/cmshost"]);
        }
        Assert.Equal(installationHash, LauncherState.Instance.GetInstallationHashForActiveCosimaServerUrl());
        Assert.Equal(new DateTime(2026, 12, 1), LauncherState.Instance.GetLastModifiedForActiveCosimaServerUrl());
    }

    [Fact]
    public async Task ConnectionSettingsNeedOneCustomizationFile()
    {
        string path = await ZipUtils.ExtractZip(CreateRichclientZip("de.dordavio.cosima.ui_25.5.0", "de.dordavio.cosima.server_25.5.0"),
            Paths.GetInstallationPath("AMBIGUOUS"));

        Assert.False(RichclientPatcher.SetConnectionSettings(path, "https://cosima.example.com"));
    }

    [Fact]
    public async Task AnArchiveThatCannotBeUnpackedGivesNoPath()
    {
        string zipFile = Path.Combine(TestEnvironment.DataDirectory, "bomb.zip");
        using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
        using (Stream entry = zip.CreateEntry("zeros.bin", CompressionLevel.SmallestSize).Open())
        {
            entry.Write(new byte[10_000_000]);
        }

        Assert.Null(await ZipUtils.ExtractZip(zipFile, Paths.GetInstallationPath("BOMB")));
        Assert.False(Directory.Exists(Paths.GetInstallationPath("BOMB")));

        // over 2 GiB in all, compressed about 48:1
        string large = Path.Combine(TestEnvironment.DataDirectory, "large.zip");
        using (ZipArchive zip = ZipFile.Open(large, ZipArchiveMode.Create))
        using (Stream entry = zip.CreateEntry("large.bin", CompressionLevel.Fastest).Open())
        {
            byte[] block = new byte[48 * 1024];
            Random.Shared.NextBytes(block.AsSpan(0, 1024));
            for (int i = 0; i < 44_000; i++)
            {
                entry.Write(block);
            }
        }
        Assert.Null(await ZipUtils.ExtractZip(large, Paths.GetInstallationPath("LARGE")));
        Assert.False(Directory.Exists(Paths.GetInstallationPath("LARGE")));
        File.Delete(large);

        string occupied = Path.Combine(TestEnvironment.DataDirectory, "occupied");
        File.WriteAllText(occupied, "no archive");
        Assert.Null(await ZipUtils.ExtractZip(CreateRichclientZip(), occupied));
        Assert.Null(await ZipUtils.ExtractZip(occupied, Paths.GetInstallationPath("DAMAGED")));
    }
}
