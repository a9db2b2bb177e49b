/*
 * Runs a browser-based OpenID Connect login for the launcher through one shared instance created
 * under a lock. GetOidcConfigFromCosima fetches five project settings from the server in parallel
 * and checks them. PrepareOidcAuth binds a local HTTP listener on a random port from a fixed range
 * and returns the provider's login URL. WaitForRedirectCallback then waits for the browser to hit
 * that listener, exchanges the code and stores the tokens, so it must run after PrepareOidcAuth,
 * whose listener, client and authorize state it reads. A timer refreshes the access token at half
 * its lifetime, and Logout and ResetAuthentication clear all of this state.
 */
using Launcher.controls.dialogs;
using Launcher.data.events;
using Launcher.http;
using Launcher.Properties;
using Launcher.util;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using Timer = System.Timers.Timer;


namespace Launcher.authentication;

internal class OidcUserAuthentication : IUserAuthentication
{
    private static readonly ILog log = LogManager.GetLogger(typeof(OidcUserAuthentication));

    /// <summary>
    /// Created on first access of Instance; the padlock lock makes concurrent first accesses share
    /// one object.
    /// </summary>
    private static OidcUserAuthentication singletonInstance = null;
    private static readonly object padlock = new object();

    /// <summary>
    /// List of ports to try to listen to redirect. First port that succeeds is taken.
    /// </summary>
    private readonly int[] possibleRedirectPorts = { 10010, 10011, 10012, 10013, 10014, 10015, 10016, 10017, 10018, 10019, 10020 };

	/// <summary>
	/// Set by PrepareOidcAuth and cleared by ResetAuthentication; WaitForRedirectCallback and
	/// RefreshAccessToken skip the token work while it is null.
	/// </summary>
	private OidcClient oidcClient;
	private OidcClientOptions oidcClientOptions;
	/// <summary>
	/// Result of PrepareLoginAsync, which must be handed unchanged to ProcessResponseAsync so the
	/// redirect can be matched to this login attempt.
	/// </summary>
	private AuthorizeState authorizeState;
	/// <summary>
	/// Bound by SetupRedirectListener and closed and cleared by ShowRedirectResponse once the
	/// browser has received its page.
	/// </summary>
	private HttpListener? redirectListener = null;
	private Timer refreshTokenTimer;
	/// <summary>
	/// Counts refresh failures since the last success; at 3 the refresh timer is stopped.
	/// </summary>
	private int numFailedRefreshAttempts = 0;

	/// <summary>
	/// Holds the last ProcessResponseAsync result, including error results.
	/// </summary>
	private LoginResult? CurrentLogin
	{
		get;
		set;
	}

	/// <summary>
	/// Set from the admin query after a successful login and set back to false by
	/// ResetAuthentication.
	/// </summary>
	public bool CanUpdateCosimaLicense { get; set; }

	/// <summary>
	/// An empty or whitespace value means no refresh timer is started after login.
	/// </summary>
	public string RefreshToken { get; internal set; } = "";
	/// <summary>
	/// Null before the first login and "" after a reset; IsAccessTokenValid still returns false
	/// after a reset because the expiration time also goes back to MinValue.
	/// </summary>
	public string AccessToken { get; internal set; }
	/// <summary>
	/// MinValue marks "no valid token", since DateTimeOffset.Now is never earlier than it.
	/// </summary>
	private DateTimeOffset accessTokenExpirationTime = DateTimeOffset.MinValue;

	public static OidcUserAuthentication Instance
	{
		get
		{
			lock (padlock)
			{
				if (singletonInstance == null)
				{
					singletonInstance = new OidcUserAuthentication();
					OidcUserAuthentication.log.Info("Initializing Launcher OIDC Authentication");
				}
				return singletonInstance;
			}
		}
	}

	/// <summary>
	/// Raised by Logout only when a non-blank authority was configured.
	/// </summary>
	public event OidcLogoutEventHandler OnLogout;

	/// <summary>
	/// Delegate type for OIDC logout.
	/// </summary>
	public delegate void OidcLogoutEventHandler(object sender, OidcLogoutEventArgs args);

	/// <summary>
	/// Raised as soon as any request reaches the listener, before the URL is checked or the code is
	/// exchanged.
	/// </summary>
	public event EventHandler OnRedirectOccured;


	/// <summary>
	/// Private so that Instance is the only way to obtain an object.
	/// </summary>
	private OidcUserAuthentication()
	{

	}

	/// <summary>
	/// Reads Oidc configuration from COSIMA server and returns it as a configuration object
	/// </summary>
	/// <param name="cosimaServerUrl">URL to the cosima server for getting Oidc configurations.</param>
	public LauncherOidcConfig GetOidcConfigFromCosima(string cosimaServerUrl)
	{
		// Each GetProjectConfig call starts its request at once, so all five run at the same time
		// before the wait below.
		var configTasks = new Dictionary<string, Task<string>>
		{
			{ LauncherConstants.OPENID_CLIENT_ID, GetProjectConfig(cosimaServerUrl, LauncherConstants.OPENID_CLIENT_ID) },
			{ LauncherConstants.OPENID_CLIENT_SECRET, GetProjectConfig(cosimaServerUrl, LauncherConstants.OPENID_CLIENT_SECRET) },
			{ LauncherConstants.OPENID_CONFIGURATION_URL, GetProjectConfig(cosimaServerUrl, LauncherConstants.OPENID_CONFIGURATION_URL) },
			{ LauncherConstants.OPENID_GRANT_TYPE, GetProjectConfig(cosimaServerUrl, LauncherConstants.OPENID_GRANT_TYPE) },
			{ LauncherConstants.OPENID_SCOPES, GetProjectConfig(cosimaServerUrl, LauncherConstants.OPENID_SCOPES) }
		};

		LauncherOidcConfig ret;

		var allTasks = from x in configTasks select x.Value;
		// Blocks the calling thread until every request has finished; a failed request surfaces
		// here as an AggregateException.
		Task.WaitAll(allTasks.ToArray());

		// The constructor argument order differs from the dictionary order: URL, id, secret,
		// scopes, grant type.
		ret = new LauncherOidcConfig(configTasks[LauncherConstants.OPENID_CONFIGURATION_URL].Result,
			configTasks[LauncherConstants.OPENID_CLIENT_ID].Result,
			configTasks[LauncherConstants.OPENID_CLIENT_SECRET].Result,
			configTasks[LauncherConstants.OPENID_SCOPES].Result,
			configTasks[LauncherConstants.OPENID_GRANT_TYPE].Result );

		// These blank-value checks run before the error-marker checks below, so a blank URL, id or
		// grant type is reported as missing config.
		if (string.IsNullOrWhiteSpace(ret.OpenIdConfigurationUrl))
		{
			throw new MissingProjectConfigException(string.Format(
				Launcher.Properties.Resources.MissingProjectConfigErrorText,
				LauncherConstants.OPENID_CONFIGURATION_URL));
		}

		if (string.IsNullOrWhiteSpace(ret.ClientId))
		{
			throw new MissingProjectConfigException(string.Format(
				Launcher.Properties.Resources.MissingProjectConfigErrorText,
				LauncherConstants.OPENID_CLIENT_ID));
		}

		// The secret is decrypted only when CryptUtils marks it as encrypted; a plain or blank
		// secret is used as it is.
		if (!string.IsNullOrWhiteSpace(ret.ClientSecret) && CryptUtils.IsEncrypted(ret.ClientSecret))
		{
			ret.ClientSecret = CryptUtils.Decrypt(ret.ClientSecret);
		}

		// A scope equal to the server-unavailable marker falls back to "openid" and is overwritten
		// here, so it can no longer trigger the unavailable check further down.
		if (string.IsNullOrWhiteSpace(ret.Scopes) || ret.Scopes == LauncherConstants.ERROR_SERVER_UNAVAILABLE)
		{
			OidcUserAuthentication.log.InfoFormat("{0} Using default value 'openid'", string.Format(
				Launcher.Properties.Resources.MissingProjectConfigErrorText,
				LauncherConstants.OPENID_SCOPES));
			ret.Scopes = "openid";
		}

		if (string.IsNullOrWhiteSpace(ret.GrantType))
		{
			throw new MissingProjectConfigException(string.Format(
				Launcher.Properties.Resources.MissingProjectConfigErrorText,
				LauncherConstants.OPENID_GRANT_TYPE));
		}

		// Every entry is tested by prefix, and the first matching kind decides the exception:
		// server unavailable, then invalid certificate, then proxy authentication.
		if (ret.OidcConfigs.Any(entry => entry.Value.StartsWith(LauncherConstants.ERROR_SERVER_UNAVAILABLE)))
		{
			throw new CosimaServerUnavailableException(
				string.Format( Launcher.Properties.Resources.CosimaServerUnavailableText,
				cosimaServerUrl ));
		}

		if (ret.OidcConfigs.Any(entry => entry.Value.StartsWith(LauncherConstants.ERROR_SERVER_CERT_INVALID)))
		{
			throw new CosimaServerUnavailableException(
				string.Format(Launcher.Properties.Resources.CosimaServerCertErrorText,
				cosimaServerUrl));
		}

		if (ret.OidcConfigs.Any(entry => entry.Value.StartsWith(LauncherConstants.ERROR_PROXY_SERVER_AUTHENTIFICATION_REQUIRED)))
		{
			throw new CosimaServerUnavailableException(
				Launcher.Properties.Resources.ProxyServerAuthenticationRequired);
		}

		return ret;
	}

	/// <summary>
	/// Prepares everything for OpenIdConnect-authentication. Returns URL to Login-Page of OIDC provider.
	/// </summary>
	/// <param name="oidcConfig">OpenID connect configuration.</param>
	/// <returns>URL to Login-Page of OIDC provider</returns>
	public async Task<string> PrepareOidcAuth(LauncherOidcConfig oidcConfig)
	{
		// Create redirect listener to handle authentication feedback from OIDC provider
		string redirectUri = SetupRedirectListener() 
        ?? throw new InvalidOperationException("Could not start redirect listener");

		// default values for oidc client
		oidcClientOptions = new OidcClientOptions
		{
			RedirectUri = redirectUri,
			Authority = oidcConfig.OpenIdConfigurationUrl,
			ClientId = oidcConfig.ClientId,
			ClientSecret = oidcConfig.ClientSecret,
			Scope = oidcConfig.Scopes,
			LoadProfile = false,
			Policy = new Policy
			{
				Discovery = new DiscoveryPolicy
				{
					RequireHttps = oidcConfig.OpenIdConfigurationUrl.StartsWith("https"),
					ValidateEndpoints = false
				}
			},
			HttpClientFactory = opt => LauncherHttpClient.HttpClient
		};

		// A new client replaces any earlier one; its options also keep the Authority that Logout
		// later reads.
		oidcClient = new OidcClient(oidcClientOptions);

		try
		{
			// The state is kept in a field because WaitForRedirectCallback needs it to process the
			// redirect.
			authorizeState = await oidcClient.PrepareLoginAsync();
			return authorizeState.StartUrl;
		}
		catch (Exception e)
		{
			// Failures are shown to the user here instead of thrown, so the caller receives null.
			log.Error("OIDC Login URL could not be created: " + e.Message, e);
			LauncherDialogs.Instance.ShowErrorMessage(Launcher.Properties.Resources.OidcProviderUnavailableTitle,
				Launcher.Properties.Resources.OidcProviderUnavailableText, true);
		}

		return null;
	}

	/// <summary>
	/// Async task that waits until Redirect Callback URI is called.
	/// </summary>
	public async Task<bool> WaitForRedirectCallback()
	{
		// Waits with no timeout, and the first request on the listener of any path is treated as
		// the callback.
		HttpListenerContext context = await redirectListener.GetContextAsync();

		// make window appear when browser has finished redirecting
		OnRedirectOccured?.Invoke(this, EventArgs.Empty);

		// extract access code from URL
		if (context.Request.RawUrl == null)
		{
			log.Error("Redirect occured but without URL");
			return false;
		}
		// RawUrl is the path plus query string, from which ProcessResponseAsync reads the code and
		// state.
		string accessCode = context.Request.RawUrl;

		// show feedback from redirect to user
		await ShowRedirectResponse(context);

		// The browser page has already been sent at this point, so the user sees it even when the
		// exchange below fails.
		if (oidcClient != null)
		{
			// read response and complete login handling with response
			CurrentLogin = await oidcClient.ProcessResponseAsync(accessCode, authorizeState);

			// On an error result the method returns false and leaves the earlier tokens as they
			// were.
			if (!CurrentLogin.IsError)
			{
				// assign access token
				AccessToken = CurrentLogin.AccessToken;
				RefreshToken = CurrentLogin.RefreshToken;

				// query information whether current access token allows updating the cosima license
				CanUpdateCosimaLicense = await LauncherHttpClient.IsCosimaAdmin(AccessToken);

				// DateTimeOffset comparisons use the UTC instant, so the local offset does not
				// change the result of IsAccessTokenValid.
				accessTokenExpirationTime = CurrentLogin.AccessTokenExpiration.ToLocalTime();

				LogTokens(AccessToken, RefreshToken);

				// start timer for refreshing access tokens
				if (!String.IsNullOrWhiteSpace(RefreshToken))
				{
					// Half the lifetime: ExpiresIn 3600 gives 1800 s, which is 1,800,000 ms;
					// ExpiresIn 0 gives 0, which StartRefreshTokenTimer rejects with an
					// ArgumentException.
					int refreshIntervalInMillis = Convert.ToInt32(TimeSpan.FromSeconds(CurrentLogin.TokenResponse.ExpiresIn / 2d).TotalMilliseconds);
					StartRefreshTokenTimer(refreshIntervalInMillis);
				}
				return true;
			}

		}

		return false;
	}

	/// <summary>
	/// Builds the provider's end-session URL when a client exists, raises OnLogout, then resets,
	/// and returns true in every case; without a client the URL passed on is "".
	/// </summary>
	public async Task<bool> Logout()
	{
		string logoutBrowserUrl = "";

		if (oidcClient != null)
		{
			logoutBrowserUrl = await oidcClient.PrepareLogoutAsync(new LogoutRequest());
		}

		// Read before ResetAuthentication, which clears the options.
		string issuerUrl = oidcClientOptions?.Authority;

		if (issuerUrl != null && !String.IsNullOrWhiteSpace(issuerUrl) && OnLogout != null)
		{
			OnLogout(this, new OidcLogoutEventArgs(issuerUrl, logoutBrowserUrl));
		}

		ResetAuthentication();
		return true;
	}

	/// <summary>
	/// Returns every login field to its initial value; the stopped timer stays in its field until
	/// StartRefreshTokenTimer assigns a new one.
	/// </summary>
	public void ResetAuthentication()
	{
		refreshTokenTimer?.Stop();
		refreshTokenTimer?.Dispose();
		oidcClient = null;
		oidcClientOptions = null;
		authorizeState = null;
		RefreshToken = "";
		AccessToken = "";
		CanUpdateCosimaLicense = false;
		accessTokenExpirationTime = DateTimeOffset.MinValue;
		redirectListener = null;
	}

	private static string GenerateProjectConfigRequestUrl(string url, string id)
	{
		return url + "/getProjectConfigValue?key=" + id;
	}

	private static Task<string> GetProjectConfig(string cosimaServerUrl, string configKey)
	{
		string url = GenerateProjectConfigRequestUrl(cosimaServerUrl, configKey);

		return LauncherHttpClient.GetCosimaProjectConfig(url, configKey);
	}

	private string SetupRedirectListener()
	{
		// Sorting by a fresh Guid for each element gives a random order, and each port is tried at
		// most once.
		List<int> portsToTry = possibleRedirectPorts.ToList()
			.OrderBy(a => Guid.NewGuid()).ToList(); // generate random sort order for given port list

		// close old listener
		if (redirectListener != null)
		{
			redirectListener.Close();
			redirectListener = null;
		}

		while (redirectListener == null)
		{
			if (portsToTry.Count == 0)
			{
				OidcUserAuthentication.log.Error("Could not bind HttpListener to any port");
				return null;
			}

			// take first port in list and try binding redirectListener to localhost:port
			int nextPort = portsToTry.First();
			portsToTry.RemoveAt(0);
			string localhostUrl = string.Format("http://localhost:{0}/", nextPort);

			try
			{
				OidcUserAuthentication.log.InfoFormat("Trying to start HTTPListener with redirect URI {0}", localhostUrl);
				var newListener = new HttpListener();
				newListener.Prefixes.Add(localhostUrl);
				// Start throws HttpListenerException when the port cannot be bound, for example
				// when it is in use, and the loop then tries the next port.
				newListener.Start();
				redirectListener = newListener;
				OidcUserAuthentication.log.InfoFormat("HTTPListener started on port {0}", nextPort);
				return localhostUrl;
			}
			catch(HttpListenerException e)
			{
				OidcUserAuthentication.log.Error(e);
			}
		}

		return null;
	}

	/// <summary>
	/// Answers the browser with a language-specific page, or with an empty HTML page if the
	/// template cannot be read, then releases the listener.
	/// </summary>
	private async Task ShowRedirectResponse(HttpListenerContext context)
	{
		string responseString = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"></head><body></body></html>";
		try{
			responseString = await File.ReadAllTextAsync(string.Format(LauncherConstants.PATH_AUTHENTICATION_CALLBACK, TileUtils.GetLanguage()));
		}
		catch (Exception e){
			log.Error("Could not load redirect response template", e);
		}

		var response = context.Response;
		byte[] buffer = Encoding.UTF8.GetBytes(responseString);
		response.ContentType = "text/html; charset=" + Encoding.UTF8.BodyName;
		response.ContentLength64 = buffer.Length;

		// Writes the whole buffer and closes the response; the second argument makes the call
		// block until the data is sent.
		response.Close(buffer, true);

		//redirect Listener is no longer needed
		if(redirectListener != null){
			//wait a bit before closing redirect listener such that browser can load page correctly...
			await Task.Delay(300);
			// Closed only after the 300 ms delay so the browser can finish loading the page first.
			redirectListener.Close();
			redirectListener = null;
		}
	}

	/// <summary>
	/// The interval is in milliseconds and is fixed for the life of the timer.
	/// </summary>
	private void StartRefreshTokenTimer(int refreshInterval)
	{
		if (refreshInterval == 0) throw new ArgumentException("Refresh tokens interval must not be 0.");

		refreshTokenTimer = new Timer(refreshInterval);

		// Hook up the Elapsed event for the timer. 
		refreshTokenTimer.Elapsed += RefreshAccessToken;

		// AutoReset repeats the tick at the same interval, which is not recalculated from the
		// lifetime of later tokens.
		refreshTokenTimer.AutoReset = true;
		refreshTokenTimer.Enabled = true;
	}

	/// <summary>
	/// Runs on each timer tick; once the client has been reset, a late tick skips the refresh and
	/// only checks the failure count.
	/// </summary>
	private async void RefreshAccessToken(Object source, ElapsedEventArgs e)
	{
		log.Info("Refresh Access Token called");	

		if (RefreshToken != null && oidcClient != null && oidcClientOptions != null)
		{
			try
			{
				RefreshTokenResult result = await oidcClient.RefreshTokenAsync(RefreshToken, 
					scope: oidcClientOptions.Scope);
				if (!result.IsError)
				{
					// The access token is replaced only when one is already held, while the
					// refresh token is always taken from the result.
					if (AccessToken != null)
					{
						AccessToken = result.AccessToken;
						LogTokens(AccessToken, RefreshToken);

						accessTokenExpirationTime = result.AccessTokenExpiration.ToLocalTime();
					}
					RefreshToken = result.RefreshToken;
					numFailedRefreshAttempts = 0;
				}
				else
				{
					log.Error("Refreshing token unsuccessful. No new access token could be obtained, but no exception was thrown.");
					numFailedRefreshAttempts++;
				}
			}
			catch (SystemException ex)
			{
				log.Error("Refreshing token unsuccessful", ex);
				numFailedRefreshAttempts++;
			}
		}

		// For example three failed ticks in a row stop the timer on the third, while a success in
		// between resets the count to 0.
		if (numFailedRefreshAttempts >= 3)
		{
			log.Error("Refreshing token unsuccessful. No new access token could be obtained after 3 attempts. Stopping refresh timer.");
			refreshTokenTimer?.Stop();
			refreshTokenTimer?.Dispose();
		}
	}

	/// <summary>
	/// True only while an access token is held and the current time is before its stored
	/// expiration.
	/// </summary>
	public bool IsAccessTokenValid()
	{
		return AccessToken != null && DateTimeOffset.Compare(DateTimeOffset.Now, accessTokenExpirationTime) < 0;
	}

	/// <summary>
	/// Logs only that a token was obtained, never its value.
	/// </summary>
	private static void LogTokens(string accessToken, string refreshToken)
	{
		if(!String.IsNullOrWhiteSpace(accessToken)) log.Info("Acquired Access Token");
		if(!String.IsNullOrWhiteSpace(refreshToken)) log.Info("Acquired Refresh Token");
	}
}
