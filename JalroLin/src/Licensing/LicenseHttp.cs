using System;
using System.Net;
using System.Net.Http;

namespace JalroLin.Licensing
{
    /// <summary>
    /// The one place licensing builds HTTP.
    /// Every licensing request goes through a proxy-aware handler (UseProxy + the user's default proxy credentials).
    /// </summary>
    public static class LicenseHttp
    {
        /// <summary>Timeout of one round trip.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// A connection handler that uses the system proxy and answers an authenticating proxy
        /// with the user's default credentials.
        /// </summary>
        public static HttpClientHandler CreateHandler()
        {
            // UseDefaultCredentials stays false so the licence server itself never receives the
            // user's Windows credentials; only the proxy does.
            return new HttpClientHandler
            {
                UseProxy = true,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                UseDefaultCredentials = false,
            };
        }

        /// <summary>Builds a ready-to-use client wired by <see cref="CreateHandler"/>.</summary>
        public static HttpClient CreateClient(TimeSpan? timeout = null)
        {
            // The client owns its handler, so disposing the client also releases the handler's
            // connections.
            var http = new HttpClient(CreateHandler(), disposeHandler: true);
            // A null timeout means the 20-second default, not an infinite wait.
            http.Timeout = timeout ?? DefaultTimeout;
            return http;
        }
    }
}
