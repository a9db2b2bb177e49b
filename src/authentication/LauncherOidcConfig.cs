/*
 * Holds the five settings an OpenID Connect client needs and exposes them as a dictionary keyed by
 * LauncherConstants names. The constructor copies each argument into a settable property and
 * substitutes a fixed value for a null client secret. OidcConfigs reads those properties afresh on
 * each access.
 */
using Launcher.util;
using System.Collections.Generic;

namespace Launcher.authentication
{
    public class LauncherOidcConfig
    {
        public string OpenIdConfigurationUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scopes { get; set; }
        public string GrantType { get; set; }

        /// <summary>
        /// Builds a new dictionary on every get, so later property changes show up and callers can
        /// modify the result without affecting this object.
        /// </summary>
        public Dictionary<string,string> OidcConfigs
        {
            get
            {
                Dictionary<string, string> config = new Dictionary<string, string>();
                config.Add(LauncherConstants.OPENID_CONFIGURATION_URL, OpenIdConfigurationUrl);
                config.Add(LauncherConstants.OPENID_CLIENT_ID, ClientId);
                config.Add(LauncherConstants.OPENID_CLIENT_SECRET, ClientSecret);
                config.Add(LauncherConstants.OPENID_SCOPES, Scopes);
                config.Add(LauncherConstants.OPENID_GRANT_TYPE, GrantType);

                return config;
            }
        }


        public LauncherOidcConfig(
            string openIdConfigurationUrl,
            string clientId,
            string clientSecret,
            string scopes,
            string grantType
        )
        {
            this.OpenIdConfigurationUrl = openIdConfigurationUrl;
            this.ClientId = clientId;
            // Only null is replaced with the literal "public"; an empty or whitespace secret is
            // stored as given.
            if (clientSecret != null)
            {
                this.ClientSecret = clientSecret;
            }
            else
            {
                this.ClientSecret = "public";
            }
            this.Scopes = scopes;
            this.GrantType = grantType;
        }
    }
}
