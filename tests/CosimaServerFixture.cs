using CosimaServer;
using Launcher.authentication;
using Launcher.data.persistent;
using Launcher.util;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

/// <summary>
/// Runs the COSIMA stand-in on a free loopback port, serving a copy of its data folder.
/// </summary>
public sealed class CosimaServerFixture : IAsyncLifetime
{
    private WebApplication app = null!;

    public CosimaSettings Settings { get; private set; } = null!;
    public string DataDirectory { get; } = Path.Combine(TestEnvironment.DataDirectory, "cosima");
    public string DownloadDirectory => Path.Combine(DataDirectory, Settings.DownloadDirectory);
    public string ServerAddress { get; private set; } = "";
    public string CosimaUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        string source = Path.Combine(AppContext.BaseDirectory, "data");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(DataDirectory, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        app = CosimaServerApp.Create(DataDirectory, settings =>
        {
            settings.Port = 0;
            Settings = settings;
        });
        await app.StartAsync();
        ServerAddress = app.Urls.First();
        CosimaUrl = UrlUtils.CheckURL(ServerAddress)!;
    }

    public async Task DisposeAsync()
    {
        await app.DisposeAsync();
    }

    /// <summary>
    /// Connects and signs in as the launcher does, following the provider's start URL as a browser would.
    /// </summary>
    /// <returns>the provider's start URL and the page that the browser was answered with</returns>
    public async Task<(string StartUrl, string Page)> SignIn()
    {
        LauncherState.Instance.CosimaServerUrl = CosimaUrl;
        LauncherState.Instance.cosimaServerInfo = null;
        LauncherOidcConfig config = OidcUserAuthentication.Instance.GetOidcConfigFromCosima(CosimaUrl);
        string startUrl = await OidcUserAuthentication.Instance.PrepareOidcAuth(config);
        Task<bool> callback = OidcUserAuthentication.Instance.WaitForRedirectCallback();
        using var browser = new HttpClient();
        string page = await browser.GetStringAsync(startUrl);
        Assert.True(await callback);
        return (startUrl, page);
    }

    /// <summary>
    /// Writes a file into the stand-in's download folder.
    /// </summary>
    public string AddDownload(string path, byte[] content)
    {
        string file = Path.Combine(DownloadDirectory, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
        return file;
    }
}

[CollectionDefinition(Name)]
public class CosimaCollection : ICollectionFixture<CosimaServerFixture>
{
    public const string Name = "COSIMA stand-in";
}
