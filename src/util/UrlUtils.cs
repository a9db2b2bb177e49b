/*
 * Normalizes a user-entered server URL: it adds a scheme when none is given, rejects an unknown
 * scheme or a malformed result by logging, showing an error dialog and returning null, and
 * otherwise makes the URL end with the URL_PART_CMSWEB segment.
 */
using Launcher.controls.dialogs;
using log4net;
using System.Text.RegularExpressions;

namespace Launcher.util
{
    /// <summary>
    /// Utility class for URL handling in DORDAVIO-Launcher.
    /// </summary>
    internal static class UrlUtils
    {
        /// <summary>
        /// The <see cref="ILog"/>
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(UrlUtils));

        /// <summary>
        /// Prepare and check URL.
        /// </summary>
        /// <param name="cosimaUrl">The cosima Url.</param>
        /// <returns>Checked URL or null.</returns>
        public static string? CheckURL(string cosimaUrl)
        {
            if (cosimaUrl.Contains("://"))
            {
                if (!cosimaUrl.StartsWith(LauncherConstants.URL_PROTOCOL_HTTP)
                    && !cosimaUrl.StartsWith(LauncherConstants.URL_PROTOCOL_HTTPS))
                {
                    log.ErrorFormat("Unrecognized protocol in URL {0}", cosimaUrl);
                    LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.ErrorUrlCheckTitle,
                        Properties.Resources.ErrorUrlProtocolText);

                    return null;
                }
            }
            else
            {
                // A colon followed by a digit, with no "://", is read as an explicit port; the 100
                // ms timeout bounds the regex match.
                if (new Regex(":[0-9]", RegexOptions.None, TimeSpan.FromMilliseconds(100)).Match(cosimaUrl).Success)
                {
                    // Only a URL containing the default HTTPS port gets the HTTPS prefix; any
                    // other explicit port gets plain HTTP.
                    if (!cosimaUrl.Contains($":{LauncherConstants.URL_DEFAULT_PORT_HTTPS}"))
                    {
                        cosimaUrl = LauncherConstants.URL_PROTOCOL_HTTP + cosimaUrl;
                    }
                    else
                    {
                        cosimaUrl = LauncherConstants.URL_PROTOCOL_HTTPS + cosimaUrl;
                    }
                }
                else
                {
                    // Without a port, HTTPS is the default scheme.
                    cosimaUrl = LauncherConstants.URL_PROTOCOL_HTTPS + cosimaUrl;
                }
            }

            // Validation runs after the scheme is added, so a bare host name can still pass as an
            // absolute URI.
            if (!Uri.IsWellFormedUriString(cosimaUrl, UriKind.Absolute))
            {
                log.Error("No valid URL");
                LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.ErrorUrlCheckTitle,
                        Properties.Resources.ErrorUrlCheckText);

                return null;
            }

            // Truncate unnecessary path parts
            if (cosimaUrl.Contains(LauncherConstants.URL_PART_CMSWEB))
            {
                // Contains has already found the segment, so the index is never negative;
                // everything after the segment, such as a trailing page path, is cut off.
                int index = cosimaUrl.IndexOf(LauncherConstants.URL_PART_CMSWEB, StringComparison.OrdinalIgnoreCase);
                cosimaUrl = cosimaUrl[..(index + LauncherConstants.URL_PART_CMSWEB.Length)];
            }
            else if (cosimaUrl.EndsWith('/'))
            {
                cosimaUrl += LauncherConstants.URL_PART_CMSWEB;
            }
            else
            {
                // A slash is added only when the URL does not already end with one.
                cosimaUrl = cosimaUrl + "/" + LauncherConstants.URL_PART_CMSWEB;
            }

            return cosimaUrl;
        }
    }
}
