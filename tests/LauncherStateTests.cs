using System.Reflection;
using System.Text.Json;
using Launcher.data.persistent;
using Launcher.http;
using Launcher.util;
using Xunit;

namespace Launcher.Tests;

public class LauncherStateTests
{
    [Fact]
    public async Task KnownServersKeepTheMostRecentFirstAndDropTheLeastRecentlyUsed()
    {
        LauncherState state = LauncherState.Instance;
        int max = state.AdvancedSettings.MaxNumberCosimaServerEntries;
        state.KnownCosimaServers.Clear();
        state.AdvancedSettings.MaxNumberCosimaServerEntries = 2;
        try
        {
            foreach (string url in new[] { "https://a/cmsweb", "https://b/cmsweb", "https://c/cmsweb", "https://b/cmsweb" })
            {
                state.AddKnownServer(url);
                await Task.Delay(20);
            }

            Assert.Equal(["https://b/cmsweb", "https://c/cmsweb"], state.GetKnownServers().Select(server => server.Url));

            state.KnownCosimaServers.Clear();
            state.AdvancedSettings.MaxNumberCosimaServerEntries = 0;
            state.AddKnownServer("https://a/cmsweb");
        }
        finally
        {
            state.AdvancedSettings.MaxNumberCosimaServerEntries = max;
            state.KnownCosimaServers.Clear();
        }
    }

    [Fact]
    public void RemovingAKnownServerDeletesItsRichClientInstallation()
    {
        LauncherState state = LauncherState.Instance;
        const string url = "https://removed/cmsweb";
        string installation = Paths.GetInstallationPath("REMOVEDHASH");
        Directory.CreateDirectory(installation);
        File.WriteAllText(Path.Combine(installation, "dordavio.exe"), "");
        state.InstalledRichclients[url] = new LauncherState.RichClientInstallation("dordavio", "REMOVEDHASH", null);
        state.AddKnownServer(url);

        state.RemoveKnownServer(state.GetKnownServers().Single(server => server.Url == url));

        Assert.False(Directory.Exists(installation));
        Assert.DoesNotContain(state.GetKnownServers(), server => server.Url == url);
        Assert.False(state.InstalledRichclients.ContainsKey(url));
        state.InstalledRichclients.Remove(url);
    }

    [Fact]
    public void LoadingAStateFileDropsInstallationsWhoseFoldersAreGone()
    {
        Directory.CreateDirectory(Paths.GetInstallationPath("KEPTHASH"));
        string stateFile = Path.Combine(TestEnvironment.DataDirectory, "old_state.json");
        File.WriteAllText(stateFile, JsonSerializer.Serialize(new
        {
            CosimaServerUrl = "https://kept/cmsweb",
            InstalledRichclients = new Dictionary<string, object>
            {
                ["https://kept/cmsweb"] = new { RichclientName = "dordavio", InstallationHash = "KEPTHASH" },
                ["https://gone/cmsweb"] = new { RichclientName = "dordavio", InstallationHash = "GONEHASH" }
            }
        }));
        LauncherState.SetStateFilePathOverride(stateFile);
        try
        {
            var loaded = (LauncherState)typeof(LauncherState).GetMethod("LoadState", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

            Assert.Equal(["https://kept/cmsweb"], loaded.InstalledRichclients.Keys);
            Assert.Equal(["https://kept/cmsweb"], loaded.KnownCosimaServers.Select(server => server.Url));
        }
        finally
        {
            LauncherState.SetStateFilePathOverride(null!);
            LauncherState.Instance.WriteState();
        }
    }

    [Fact]
    public void OtherProxySettingsRebuildTheHttpClientAndTheSameOnesDoNot()
    {
        HttpClient client = LauncherHttpClient.HttpClient;
        int changes = 0;
        EventHandler count = (_, _) => changes++;
        LauncherHttpClient.HttpClientChanged += count;
        try
        {
            LauncherState.Instance.ProxySettings = new ProxySettings("proxy.example", 3128, true, null, null);
            Assert.Equal(1, changes);
            Assert.NotSame(client, LauncherHttpClient.HttpClient);

            LauncherState.Instance.ProxySettings = new ProxySettings("proxy.example", 3128, true, null, null);
            Assert.Equal(1, changes);
        }
        finally
        {
            LauncherState.Instance.ProxySettings = null!;
            LauncherHttpClient.HttpClientChanged -= count;
        }
    }
}
