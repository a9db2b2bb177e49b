/*
 * Immutable event payload for a logout, carrying the OIDC authority URL and the logout URL; the
 * login view uses these two values to decide whether to clear embedded-browser cookies or open the
 * logout URL.
 */
using System;

namespace Launcher.data.events
{
    internal class OidcLogoutEventArgs : EventArgs
    {
        private readonly string oidcAuthorityUrl;
        private readonly string logoutUrl;

        public OidcLogoutEventArgs(string oidcAuthorityUrl, string logoutUrl)
        {
            this.oidcAuthorityUrl = oidcAuthorityUrl;
            this.logoutUrl = logoutUrl;
        }

        public string OidcAuthorityUrl
        {
            get { return oidcAuthorityUrl; }
        }

        public string LogoutUrl
        {
            get { return logoutUrl; }
        }
    }
}
