/*
 * Provides the launcher's shared HttpClient and the calls it makes to the server. The client's
 * handler takes its proxy from LauncherState.ProxySettings; it is rebuilt whenever that property
 * changes, and the HttpClientChanged event then tells holders of the old instance to re-read it.
 * Each request method sends a GET or POST, usually with a bearer token, and maps the outcome in
 * one of three ways: to sentinel strings (project config), to typed exceptions (tiles, XMAX
 * license), or to null (license info, server info). The license import URL depends on the kernel
 * version in LauncherState.CosimaServerInfo, so which path the POST calls use depends on the
 * server info stored there.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Launcher.data.persistent;
using Launcher.data.converters;
using Launcher.data.transfer;
using Launcher.Properties;
using Launcher.util;
using log4net;

namespace Launcher.http
{
    public record LauncherBlobInfo(string DownloadPath, DateTime? LastModified, string etag);

    /// <summary>
    /// Pairs a download status with optional blob details; Info defaults to null when only the
    /// status is reported.
    /// </summary>
    public record BlobDownloadResult(BlobDownloadStatus Status, LauncherBlobInfo Info = null);

    /// <summary>
    /// All members are static and share one HttpClient field, so every request uses whichever
    /// client was built last.
    /// </summary>
    internal static class LauncherHttpClient
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LauncherHttpClient));
        private static HttpClient httpClient;

        // Notify subscribers whenever the underlying HttpClient instance is replaced.
        public static event EventHandler HttpClientChanged;

        /// <summary>
        /// Returns the current instance at the time of the call. A caller that keeps the returned
        /// reference keeps using it after a proxy change, which is why HttpClientChanged exists.
        /// </summary>
        public static HttpClient HttpClient => httpClient;
        /// <summary>
        /// Builds the first client and subscribes to LauncherState. Only a change to ProxySettings
        /// rebuilds the client; other property changes are ignored.
        /// </summary>
        static LauncherHttpClient()
        {
            httpClient = CreateHttpClient();
            LauncherState.Instance.PropertyChanged += (_, property) =>
            {
                if (property.PropertyName == nameof(LauncherState.ProxySettings))
                {
                    InitHttpClient();
                }
            };
        }

        /// <summary>
        /// Replaces the shared client and then raises HttpClientChanged with a null sender and
        /// empty args, so subscribers can read HttpClient again and pick up the new proxy.
        /// </summary>
        public static void InitHttpClient()
        {
            httpClient = CreateHttpClient();
            HttpClientChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Besides returning the new client, this also stores it in the static field. Calling it
        /// directly therefore swaps the shared client without raising HttpClientChanged;
        /// InitHttpClient is the path that notifies subscribers.
        /// </summary>
        public static HttpClient CreateHttpClient()
        {
            // When getProxy returns null, UseProxy=true makes the handler fall back to the system
            // default proxy, and DefaultProxyCredentials applies to that proxy.
            // UseDefaultCredentials sends the current Windows user's credentials to servers that
            // challenge for them.
            httpClient = new HttpClient(new HttpClientHandler
            {
                UseCookies = true,
                UseProxy = true,
                Proxy = getProxy(),
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                UseDefaultCredentials = true,
            });
            return httpClient;
        }

        /// <summary>
        /// Returns an explicit proxy only when settings exist, Host is non-empty and Port is above
        /// zero. Port is nullable, and a null Port fails the &gt; 0 test. For example, Host "proxy"
        /// with Port 0 or null yields null, and the system default applies.
        /// </summary>
        private static IWebProxy getProxy()
        {
            var proxySettings = LauncherState.Instance.ProxySettings;
            if (proxySettings != null
                && !String.IsNullOrEmpty(proxySettings.Host)
                && proxySettings.Port > 0)
            {           
                return new WebProxy(proxySettings.Host, proxySettings.Port.Value)
                {
                    Credentials = getProxyCredentials(proxySettings),
                };
            }

            return null;
        }

        /// <summary>
        /// Chooses system credentials first when UseSystemCredentials is set. Otherwise it uses a
        /// NetworkCredential only when both user and password are non-empty. A user without a
        /// password returns null, so the proxy is contacted without credentials.
        /// </summary>
        private static ICredentials getProxyCredentials(ProxySettings settings)
        {
            if (settings.UseSystemCredentials)
            {
                return CredentialCache.DefaultCredentials;
            }

            string user = settings.User;
            string password = settings.Password;

            if (!String.IsNullOrEmpty(user) && !String.IsNullOrEmpty(password))
            {
                return new NetworkCredential(user, password);
            }

            return null;
        }

        /// <summary>
        /// Returns the config value or a LauncherConstants error marker, so callers tell failures
        /// apart by comparing the string. An empty string means the value is not configured, error
        /// code 1002 came back, or there was no response. A malformed url throws from the Uri
        /// constructor before the try block and reaches the caller.
        /// </summary>
        public static async Task<string> GetCosimaProjectConfig(string url, string configKey)
        {
            var endpoint = new Uri(url).GetLeftPart(UriPartial.Path);
            log.InfoFormat("Requesting project config '{0}' from {1}", configKey, endpoint);

            var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
            requestMessage.Headers.Add("accept", "text/plain");
            try
            {
                var response = await httpClient.SendAsync(requestMessage).ConfigureAwait(false);
                if (response != null)
                {
                    return await HandleProjectConfigResponse(response, endpoint, configKey);
                }
            }
            catch (HttpRequestException requestException)
            {
                log.Error(requestException);

                // Certificate problems surface as an AuthenticationException inside the
                // HttpRequestException. They are recognised by the word "certificate" in its
                // message; any other TLS failure is reported as server unavailable.
                if (requestException.InnerException is AuthenticationException authenticationException &&
                    authenticationException.Message.Contains("certificate"))
                {
                    return LauncherConstants.ERROR_SERVER_CERT_INVALID;
                }
                
                return LauncherConstants.ERROR_SERVER_UNAVAILABLE;
            }
            catch (Exception exception)
            {
                log.Error(exception);
                return LauncherConstants.ERROR_SERVER_UNAVAILABLE;
            }

            // Reached only when SendAsync yields a null response.
            return "";
        }

        /// <summary>
        /// Any status of 400 or above is an error. Only the server's error-code header value 1002
        /// is turned into an empty result, logged as an error; every other error status becomes a
        /// marker from GetErrorMarker.
        /// </summary>
        private static async Task<string> HandleProjectConfigResponse(HttpResponseMessage response, string endpoint, string configKey)
        {
            if ((int)response.StatusCode >= 400)
            {
                // Only the first value of the error-code header is compared; a missing header
                // leaves null and falls through to the generic marker.
                var httpResponseErrorCode = response.Headers.TryGetValues(LauncherConstants.HEADER_ERROR_CODE, out var errorValues) ? errorValues.FirstOrDefault() : null;
                if (httpResponseErrorCode != null && 
                    httpResponseErrorCode.Equals(LauncherConstants.ERROR_CODE_CONFIGSERVICE_1002))
                {
                    log.ErrorFormat("ResponseMessage StatusCode {0} for project config '{1}' at {2}", response.StatusCode, configKey, endpoint);
                    return "";
                }

                return GetErrorMarker(response);
            }

            // A success body is returned as raw text. The dedicated null-value constant is the
            // server's way of saying the key has no value, and it is normalised to an empty
            // string.
            var configValue = await response.Content.ReadAsStringAsync();
            if (configValue == LauncherConstants.PROJECT_CONFIG_NULL_VALUE)
            {
                log.WarnFormat("Project config '{0}' is not configured at {1}", configKey, endpoint);
                return "";
            }

            return configValue;
            
        }

        /// <summary>
        /// Only 407 gets its own marker so the UI can ask for proxy credentials; every other error
        /// status maps to server unavailable.
        /// </summary>
        private static string GetErrorMarker(HttpResponseMessage response)
        {
            return response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired
                ? LauncherConstants.ERROR_PROXY_SERVER_AUTHENTIFICATION_REQUIRED
                : LauncherConstants.ERROR_SERVER_UNAVAILABLE;
        }

        /// <summary>
        /// Turns the outcome into either a deserialized result or an exception.
        /// LoadingTilesException carries a user-facing resource text, and
        /// ResourceAccessNotAllowedException signals 401/403. Status codes not checked below, e.g.
        /// 502, go on to deserialization and usually end in the generic tiles error.
        /// </summary>
        public static async Task<LauncherTilesResult> GetLauncherTiles(string url, string accessToken)
        {
            log.InfoFormat("Doing GET Request: {0} expects application/json with accessToken", url);

            // This check sits before the try block, so the empty-token exception reaches the
            // caller directly.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                log.Error("AccessToken is empty");
                throw new LoadingTilesException(Resources.ErrorWhileLoadingTilesEmptyAccessTokenText);
            }

            try
            {
                var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                requestMessage.Headers.Add("accept", "application/json");
                HttpResponseMessage response = await httpClient.SendAsync(requestMessage).ConfigureAwait(false);
                if (response != null)
                {
                    // 503 is the only case that sets CanUpdateLicense, marking the failure as a
                    // missing license that a license update may resolve.
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        log.ErrorFormat("ResponseMessage StatusCode {0}", response.StatusCode);
                        throw new LoadingTilesException(Resources.ErrorWhileLoadingTilesNoLicenseText, true);
                    }

                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        log.ErrorFormat("ResponseMessage StatusCode {0}", response.StatusCode);
                        throw new LoadingTilesException(Resources.ErrorWhileLoadingTilesBadRequestText);
                    }

                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        log.ErrorFormat("ResponseMessage StatusCode {0}", response.StatusCode);
                        throw new LoadingTilesException(Resources.ErrorWhileLoadingTilesNotFoundText);
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        log.ErrorFormat("ResponseMessage StatusCode {0}", response.StatusCode);
                        throw new LoadingTilesException(Resources.ErrorWhileLoadingTilesInternalServerErrorText);
                    }

                    // Thrown inside the try block on purpose: the catch below turns both codes
                    // into ResourceAccessNotAllowedException, the same as a transport-level
                    // HttpRequestException carrying these codes.
                    if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                    {
                        throw new HttpRequestException(response.ReasonPhrase, null, response.StatusCode);
                    }

                    // A fresh options object per call: names match case-insensitively, enums are
                    // read from their string names, and LauncherTileConverter handles the tile
                    // entries.
                    JsonSerializerOptions options = new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    };
                    options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
                    options.Converters.Add(new LauncherTileConverter());
                    try
                    {
                        LauncherTilesResult result = await response.Content.ReadFromJsonAsync<LauncherTilesResult>(options);
                        log.DebugFormat(
                            "LauncherTiles response: Version='{0}', TileCount={1}, TileTypes='{2}', ThirdPartySoftwareCount={3}",
                            result?.Version,
                            result?.Tiles.Count ?? 0,
                            result == null
                                ? string.Empty
                                : string.Join(", ", result.Tiles.Select(tile => tile.Type).Distinct()),
                            result?.ThirdPartySoftware?.Count ?? 0);
                        return result;
                    }
                    catch (System.Text.Json.JsonException exception)
                    {
                        LogJsonDeserializationError("LauncherTiles", response, exception);
                        throw new LoadingTilesException(Resources.ErrorWhileLoadingTilesErrorText);
                    }
                }
                else
                {
                    log.Error("HttpResponseMessage is null");
                    throw new LoadingTilesException(Resources.ErrorWhileLoadingTilesErrorText);
                }
            }
            catch (HttpRequestException exception)
            {
                if (exception.StatusCode ==HttpStatusCode.Forbidden
                    ||exception.StatusCode == HttpStatusCode.Unauthorized)
                {
                    log.WarnFormat("GET {0} was forbidden for current user, should return to login screen!", url);
                    throw new ResourceAccessNotAllowedException("GET " + url + " was forbidden for current user or user is unauthorized!");
                }

                // Connection-level failures, such as DNS or refused connections, are shown to the
                // user with the generic check-log text.
                log.ErrorFormat("Tiles could not be loaded. Please check your internet connection. {0}", exception.Message);
                throw new LoadingTilesException(Resources.ErrorCheckLogText);
            }
        }

        /// <summary>
        /// Follows the tiles flow, with three differences: there is no 503 case, JSON is read with
        /// the default web options of ReadFromJsonAsync, and non-auth HttpRequestException is
        /// rethrown unchanged (throw; keeps the stack). The version is appended to the query string
        /// as given, without escaping.
        /// </summary>
        public static async Task<XmaxLicenseResult> GetXmaxLicense(string xmaxVersion, string accessToken)
        {
            var url = LauncherState.Instance.CosimaServerUrl +  "/xmaxLicense?version=" + xmaxVersion;
            log.InfoFormat("Doing GET Request: {0} expects application/json with accessToken", url);

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                log.Error("AccessToken is empty");
                throw new LoadingXmaxLicenseException(Resources.ErrorWhileLoadingTilesEmptyAccessTokenText);
            }

            try
            {
                var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                requestMessage.Headers.Add("accept", "application/json");
                HttpResponseMessage response = await httpClient.SendAsync(requestMessage).ConfigureAwait(false);
                if (response != null)
                {

                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        log.ErrorFormat("ResponseMessage StatusCode {0}", response.StatusCode);
                        throw new LoadingXmaxLicenseException(Resources.ErrorWhileLoadingXmaxLicenseBadRequestText);
                    }

                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        log.ErrorFormat("ResponseMessage StatusCode {0}", response.StatusCode);
                        // The not-found text is formatted with the requested version so the user
                        // sees which XMAX version has no license.
                        throw new LoadingXmaxLicenseException(string.Format(Resources.ErrorWhileLoadingXmaxLicenseNotFoundText, xmaxVersion));
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        log.ErrorFormat("ResponseMessage StatusCode {0}", response.StatusCode);
                        throw new LoadingXmaxLicenseException(Resources.ErrorWhileLoadingXmaxLicenseInternalServerErrorText);
                    }

                    if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                    {
                        throw new HttpRequestException(response.ReasonPhrase, null, response.StatusCode);
                    }

                    try
                    {
                        var result = await response.Content.ReadFromJsonAsync<XmaxLicenseResult>();
                        log.DebugFormat("XMAX license response received for version '{0}'", result?.Version);
                        return result;
                    }
                    catch (System.Text.Json.JsonException exception)
                    {
                        LogJsonDeserializationError("XmaxLicense", response, exception);
                        throw new LoadingXmaxLicenseException(Resources.ErrorWhileLoadingXmaxLicenseErrorText);
                    }
                }
                else
                {
                    log.Error("HttpResponseMessage is null");
                    throw new LoadingXmaxLicenseException(Resources.ErrorWhileLoadingXmaxLicenseErrorText);
                }
            }
            catch (HttpRequestException exception)
            {
                if (exception.StatusCode == HttpStatusCode.Forbidden
                    || exception.StatusCode == HttpStatusCode.Unauthorized)
                {
                    log.WarnFormat("GET {0} was forbidden for current user, should return to login screen!", url);
                    throw new ResourceAccessNotAllowedException("GET " + url + " was forbidden for current user or user is unauthorized!");
                }

                log.Error(exception.Message);
                throw;
            }
        }

        /// <summary>
        /// Lenient variant: server errors, JSON failures and HttpRequestException all yield null.
        /// The empty-token check is outside the try block, however, and still throws
        /// LoadingXmaxLicenseException, and non-HttpRequestException errors such as timeouts
        /// propagate.
        /// </summary>
        public static async Task<XmaxLicenseInfoResult> GetXmaxLicenseInfo(string xmaxVersion, string accessToken)
        {

            var url = LauncherState.Instance.CosimaServerUrl + "/xmaxLicenseInfo?version=" + xmaxVersion;
            log.InfoFormat("Doing GET Request: {0} expects application/json with accessToken", url);

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                log.Error("AccessToken is empty");
                throw new LoadingXmaxLicenseException(Resources.ErrorWhileLoadingTilesEmptyAccessTokenText);
            }

            try
            {
                var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                requestMessage.Headers.Add("accept", "application/json");
                HttpResponseMessage response = await httpClient.SendAsync(requestMessage).ConfigureAwait(false);
                if (response != null)
                {

                    // Unlike GetXmaxLicense, 401 and 403 are treated like other errors and give
                    // null rather than an access exception. Statuses outside this list fall
                    // through to deserialization.
                    if (new List<HttpStatusCode> { HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden, HttpStatusCode.NotFound, HttpStatusCode.InternalServerError }.Contains(response.StatusCode))
                    {
                        log.ErrorFormat("ResponseMessage StatusCode {0}", response.StatusCode);
                        return null;
                    }

                    try
                    {
                        var result = await response.Content.ReadFromJsonAsync<XmaxLicenseInfoResult>();
                        log.DebugFormat(
                            "XMAX license info response: Version='{0}', LastUpdateTime={1}",
                            result?.Version,
                            result?.LastUpdateTime);
                        return result;
                    }
                    catch (System.Text.Json.JsonException exception)
                    {
                        LogJsonDeserializationError("XmaxLicenseInfo", response, exception);
                        return null;
                    }
                }
                else
                {
                    log.Error("HttpResponseMessage is null");
                    return null;
                }
            }
            catch (HttpRequestException exception)
            {
                log.Error(exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Unauthenticated request. Every exception, including timeouts, is logged by message and
        /// turned into null, so callers must handle a missing server info.
        /// </summary>
        public static async Task<CosimaServerInfo> GetCosimaServerInfo()
        {
            var url = LauncherState.Instance.CosimaServerUrl + "/serverInfo";
            log.InfoFormat("Doing GET Request: {0} expects application/json", url);

            try
            {
                var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                requestMessage.Headers.Add("accept", "application/json");
                HttpResponseMessage response = await httpClient.SendAsync(requestMessage).ConfigureAwait(false);
                if (response != null)
                {

                    // 401 and 403 are not in this list; such responses are passed to the JSON
                    // reader and usually end as null through its catch.
                    if (new List<HttpStatusCode> { HttpStatusCode.BadRequest, HttpStatusCode.NotFound, HttpStatusCode.InternalServerError }.Contains(response.StatusCode))
                    {
                        log.ErrorFormat("ResponseMessage StatusCode {0}", response.StatusCode);
                        return null;
                    }

                    try
                    {
                        var result = await response.Content.ReadFromJsonAsync<CosimaServerInfo>();
                        log.DebugFormat(
                            "COSIMA server info response: KernelVersion='{0}', ProjectVersion='{1}'",
                            result?.KernelVersion,
                            result?.ProjectVersion);
                        return result;
                    }
                    catch (System.Text.Json.JsonException exception)
                    {
                        LogJsonDeserializationError("server info", response, exception);
                        return null;
                    }
                }
                else
                {
                    log.Error("HttpResponseMessage is null");
                    return null;
                }
            }
            catch (Exception exception)
            {
                log.Error(exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Logs only metadata, never the response body. It records the inner exception type when
        /// there is one (otherwise the JsonException type), the content type and length ("unknown"
        /// when absent), and the line and byte position where parsing failed.
        /// </summary>
        private static void LogJsonDeserializationError(
            string responseName,
            HttpResponseMessage response,
            System.Text.Json.JsonException exception)
        {
            log.ErrorFormat(
                "Could not deserialize {0} response ({1}) with Content-Type '{2}' and Content-Length {3} at line {4}, byte position {5}",
                responseName,
                exception.InnerException?.GetType().Name ?? exception.GetType().Name,
                response.Content.Headers.ContentType?.MediaType ?? "unknown",
                response.Content.Headers.ContentLength?.ToString(CultureInfo.InvariantCulture) ?? "unknown",
                exception.LineNumber,
                exception.BytePositionInLine);
        }

        /// <summary>
        /// Probes for admin rights by uploading a deliberately invalid license file to the import
        /// endpoint. It returns true only when the server answers with an error object whose
        /// message contains "Invalid licen" and whose code is "1210", both compared
        /// case-insensitively, meaning the request passed authorization and failed validation. An
        /// empty token is only logged, and the request is still sent.
        /// </summary>
        public static async Task<bool> IsCosimaAdmin(string accessToken)
        {
            var url = GetRestApiUrl() + "/importLicense";
            log.InfoFormat("Doing POST Request: {0} expects application/json with accessToken", url);

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                log.Error("AccessToken is empty");
            }

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // The fixed text is wrapped as a file upload in form field "licenseFile", the same
            // field UpdateCosimaLicense uses for a real key.
            var dummyFile = new MemoryStream(Encoding.UTF8.GetBytes("Admincheck"));
            var multipartContent = new MultipartFormDataContent
            {
                {
                    new StreamContent(dummyFile),
                    "licenseFile",
                    "Admincheck.license"
                }
            };

            request.Content = multipartContent;

            try
            {
                var response = await httpClient.SendAsync(request);

                CosimaRestApiError result = null;
                try
                {
                    // The HTTP status is not checked; only the body decides. A body that is not
                    // JSON returns false at once.
                    result = await response.Content.ReadFromJsonAsync<CosimaRestApiError>();
                }
                catch (System.Text.Json.JsonException)
                {
                    return false;
                }

                // Both ErrorMessage and ErrorCode must be non-null. Any other shape, including a
                // null result, falls through to false.
                if (result is { ErrorMessage: not null, ErrorCode: not null })
                {
                    return result.ErrorMessage.Contains("Invalid licen",
                               StringComparison.InvariantCultureIgnoreCase) &&
                           result.ErrorCode.Equals("1210", StringComparison.InvariantCultureIgnoreCase);
                }
            }
            catch (HttpRequestException exception)
            {
                log.Error(exception.Message);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Posts the key's UTF-8 bytes as "Cosima.license" to the same import endpoint. Only 200
        /// counts as success; any other status is logged with its code and reason and yields false.
        /// A null licenseKey makes Encoding.GetBytes throw before the try block, and exceptions
        /// other than HttpRequestException propagate.
        /// </summary>
        public static async Task<bool> UpdateCosimaLicense(string licenseKey, string accessToken)
        {
            var url = GetRestApiUrl() + "/importLicense";
            log.InfoFormat("Doing POST Request: {0} expects application/json with accessToken", url);

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                log.Error("AccessToken is empty");
            }

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            var multipartContent = new MultipartFormDataContent
            {
                {
                    new StreamContent(new MemoryStream(Encoding.UTF8.GetBytes(licenseKey))),
                    "licenseFile",
                    "Cosima.license"
                }
            };

            request.Content = multipartContent;

            try
            {
                var response = await httpClient.SendAsync(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    log.InfoFormat("Successfully updated COSIMA license for COSIMA server '{0}'", LauncherState.Instance.CosimaServerUrl);
                    return true;
                }

                log.WarnFormat("Could not update COSIMA license for '{0}': {1} {2}", LauncherState.Instance.CosimaServerUrl, (int)response.StatusCode, response.ReasonPhrase);
            }
            catch (HttpRequestException exception)
            {
                log.Error(exception.Message);
            }

            return false;
        }

        private static string GetRestApiUrl()
        {
            var cosimaServerUri = new Uri(LauncherState.Instance.CosimaServerUrl);
            var restApiUrl = $"{cosimaServerUri.Scheme}{Uri.SchemeDelimiter}{cosimaServerUri.Authority}";
            // Authority never includes a trailing slash, so the separator is added here before the
            // path segments.
            if (!restApiUrl.EndsWith('/'))
            {
                restApiUrl += "/";
            }

            // Kernels from 26 up, and unknown kernels (see KernelVersion), use the cmsweb-prefixed
            // path.
            if (KernelVersion() >= 26)
            {
                restApiUrl += "cmsweb/";
            }

            restApiUrl += "restapi";
            return restApiUrl;
        }

        /// <summary>
        /// Parses the leading number of the stored kernel version, with at most one fractional
        /// part: "26.1.3" gives 26.1 and "25-beta" gives 25. Missing server info or a non-numeric
        /// string gives double.MaxValue, so unknown servers are treated as the newest. The regex
        /// runs in NonBacktracking mode, and parsing uses the invariant culture so "." is always
        /// the decimal separator.
        /// </summary>
        private static double KernelVersion()
        {
            var match = Regex.Match(LauncherState.Instance.CosimaServerInfo?.KernelVersion ?? "", @"^(\d+(?:\.\d+)?)",
                RegexOptions.NonBacktracking);
            if (match.Success &&
                double.TryParse(match.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var version))
            {
                return version;
            }

            return double.MaxValue;
        }
    }

    /// <summary>
    /// CanUpdateLicense tells handlers that a license update may resolve the failure;
    /// GetLauncherTiles sets it only for a 503 response.
    /// </summary>
    public class LoadingTilesException : Exception
    {
        public bool CanUpdateLicense { get; set; }

        /// <summary>
        /// The parameter shares the property's name, so the assignment needs "this." to reach the
        /// property.
        /// </summary>
        public LoadingTilesException(bool CanUpdateLicense = false)
        {
            this.CanUpdateLicense = CanUpdateLicense;
        }
        public LoadingTilesException(string message, bool CanUpdateLicense = false) :
            base(message)
        {
            this.CanUpdateLicense = CanUpdateLicense;
        }

        public LoadingTilesException(string message, Exception inner, bool CanUpdateLicense = false) :
            base(message, inner)
        {
            this.CanUpdateLicense = CanUpdateLicense;
        }
    }

    /// <summary>
    /// Thrown by GetXmaxLicense for error statuses and bad JSON, and by both XMAX methods for an
    /// empty access token; the message is a user-facing resource text.
    /// </summary>
    public class LoadingXmaxLicenseException : Exception
    {
        public LoadingXmaxLicenseException()
        {
        }

        public LoadingXmaxLicenseException(string message) :
            base(message)
        {
        }

        public LoadingXmaxLicenseException(string message, Exception inner) :
            base(message, inner)
        {
        }
    }

    /// <summary>
    /// Signals a 401 or 403 from the tiles or XMAX license request. The message holds the method
    /// and URL, and the accompanying log line says the user should be returned to the login screen.
    /// </summary>
    public class ResourceAccessNotAllowedException : Exception
    {
        public ResourceAccessNotAllowedException()
        {
        }

        public ResourceAccessNotAllowedException(string message) :
            base(message)
        {
        }

        public ResourceAccessNotAllowedException(string message, Exception inner) :
            base(message, inner)
        {
        }
    }
}
