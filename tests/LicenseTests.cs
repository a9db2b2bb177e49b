using Launcher.authentication;
using Launcher.data.persistent;
using Launcher.http;
using Xunit;

namespace Launcher.Tests;

[Collection(CosimaCollection.Name)]
public class LicenseTests(CosimaServerFixture cosima)
{
    [Fact]
    public async Task TheRefusedLicenseUpdateIsReportedAsFalse()
    {
        await cosima.SignIn();

        Assert.False(await LauncherHttpClient.UpdateCosimaLicense("LICENSE-KEY", OidcUserAuthentication.Instance.AccessToken));
    }

    [Fact]
    public async Task IsCosimaAdminTellsAnAdminsTokenFromAnother()
    {
        await cosima.SignIn();
        string token = OidcUserAuthentication.Instance.AccessToken;

        Assert.True(await LauncherHttpClient.IsCosimaAdmin(token));
        Assert.False(await LauncherHttpClient.IsCosimaAdmin("not-a-token"));
    }

    [Fact]
    public async Task BeforeKernelVersion26TheRestApiIsOutsideCmsweb()
    {
        string kernelVersion = cosima.Settings.KernelVersion;
        cosima.Settings.KernelVersion = "25.4.1";
        try
        {
            await cosima.SignIn();

            Assert.True(await LauncherHttpClient.IsCosimaAdmin(OidcUserAuthentication.Instance.AccessToken));
        }
        finally
        {
            cosima.Settings.KernelVersion = kernelVersion;
            LauncherState.Instance.cosimaServerInfo = null;
        }
    }
}
