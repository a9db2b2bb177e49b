/*
 * Contract for OIDC login: fetch provider settings, build the login URL, then await the browser
 * redirect.
 */
using System.Threading.Tasks;

namespace Launcher.authentication;

internal interface IUserAuthentication
{
	LauncherOidcConfig GetOidcConfigFromCosima(string cosimaServerUrl);

	Task<string> PrepareOidcAuth(LauncherOidcConfig oidcConfig);

	Task<bool> WaitForRedirectCallback();
}
