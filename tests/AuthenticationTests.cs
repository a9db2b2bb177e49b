using System.Net;
using System.Net.Sockets;
using Launcher.authentication;
using Launcher.data.events;
using Xunit;

namespace Launcher.Tests;

[Collection(CosimaCollection.Name)]
public class AuthenticationTests(CosimaServerFixture cosima)
{
    [Fact]
    public void ConnectReadsTheProviderConfigurationAndDecryptsTheClientSecret()
    {
        LauncherOidcConfig config = OidcUserAuthentication.Instance.GetOidcConfigFromCosima(cosima.CosimaUrl);

        Assert.Equal(cosima.ServerAddress + "/oidc", config.OpenIdConfigurationUrl);
        Assert.Equal("dordavio-launcher", config.ClientId);
        Assert.Equal(cosima.Settings.ClientSecret, config.ClientSecret);
        Assert.Equal("openid offline_access", config.Scopes);
        Assert.Equal("authorization_code", config.GrantType);
    }

    [Fact]
    public void ConnectWithoutClientIdFails()
    {
        string clientId = cosima.Settings.ProjectConfig[cosima.Settings.ClientIdKey]!;
        cosima.Settings.ProjectConfig.Remove(cosima.Settings.ClientIdKey);
        try
        {
            Assert.Throws<MissingProjectConfigException>(() => OidcUserAuthentication.Instance.GetOidcConfigFromCosima(cosima.CosimaUrl));
        }
        finally
        {
            cosima.Settings.ProjectConfig[cosima.Settings.ClientIdKey] = clientId;
        }
    }

    [Fact]
    public void ConnectToAServerThatIsNotThereFails()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Assert.Throws<CosimaServerUnavailableException>(() => OidcUserAuthentication.Instance.GetOidcConfigFromCosima($"http://127.0.0.1:{port}/cmsweb"));
    }

    [Fact]
    public async Task SignInGetsTokensAndAnswersTheBrowserWithTheCallbackPage()
    {
        (string startUrl, string page) = await cosima.SignIn();

        Assert.StartsWith(cosima.ServerAddress + "/oidc/authorize?", startUrl);
        int redirectPort = new Uri(Uri.UnescapeDataString(startUrl.Split("redirect_uri=")[1].Split('&')[0])).Port;
        Assert.InRange(redirectPort, 10010, 10020);
        Assert.Contains("DORDAVIO Launcher", page);
        Assert.False(string.IsNullOrEmpty(OidcUserAuthentication.Instance.AccessToken));
        Assert.False(string.IsNullOrEmpty(OidcUserAuthentication.Instance.RefreshToken));
        Assert.True(OidcUserAuthentication.Instance.IsAccessTokenValid());
        Assert.True(OidcUserAuthentication.Instance.CanUpdateCosimaLicense);
    }

    [Fact]
    public async Task SignInOfAUserWhoIsNoAdminCannotUpdateTheLicense()
    {
        var admins = cosima.Settings.Admins;
        cosima.Settings.Admins = [];
        try
        {
            await cosima.SignIn();
            Assert.False(OidcUserAuthentication.Instance.CanUpdateCosimaLicense);
        }
        finally
        {
            cosima.Settings.Admins = admins;
        }
    }

    [Fact]
    public async Task TheRefreshTimerGetsANewAccessToken()
    {
        int lifetime = cosima.Settings.TokenLifetimeSeconds;
        cosima.Settings.TokenLifetimeSeconds = 2;
        try
        {
            await cosima.SignIn();
            string firstToken = OidcUserAuthentication.Instance.AccessToken;
            for (int i = 0; i < 100 && OidcUserAuthentication.Instance.AccessToken == firstToken; i++)
            {
                await Task.Delay(100);
            }
            Assert.NotEqual(firstToken, OidcUserAuthentication.Instance.AccessToken);
            Assert.True(OidcUserAuthentication.Instance.IsAccessTokenValid());

            // a refresh that throws counts as failed: after three of them the timer stops
            await Task.Delay(200);
            string refreshToken = OidcUserAuthentication.Instance.RefreshToken;
            OidcUserAuthentication.Instance.RefreshToken = "";
            await Task.Delay(4500);
            OidcUserAuthentication.Instance.RefreshToken = refreshToken;
            string lastToken = OidcUserAuthentication.Instance.AccessToken;
            await Task.Delay(2500);
            Assert.Equal(lastToken, OidcUserAuthentication.Instance.AccessToken);
        }
        finally
        {
            cosima.Settings.TokenLifetimeSeconds = lifetime;
            OidcUserAuthentication.Instance.ResetAuthentication();
        }
    }

    [Fact]
    public async Task LogoutRaisesOnLogoutWithTheProvidersLogoutUrlAndClearsTheTokens()
    {
        await cosima.SignIn();
        OidcLogoutEventArgs? logout = null;
        OidcUserAuthentication.OidcLogoutEventHandler handler = (_, args) => logout = args;
        OidcUserAuthentication.Instance.OnLogout += handler;
        try
        {
            await OidcUserAuthentication.Instance.Logout();
        }
        finally
        {
            OidcUserAuthentication.Instance.OnLogout -= handler;
        }

        Assert.NotNull(logout);
        Assert.Equal(cosima.ServerAddress + "/oidc", logout.OidcAuthorityUrl);
        Assert.StartsWith(cosima.ServerAddress + "/oidc/end_session", logout.LogoutUrl);
        Assert.Equal("", OidcUserAuthentication.Instance.AccessToken);
        Assert.Equal("", OidcUserAuthentication.Instance.RefreshToken);
    }
}
