using System.Net;

namespace PELDERIX.PrintAgent3.Common
{
    public static class NetworkHelper
    {
        /// <summary>
        /// The proxy saved in the local settings, or null, which leaves the system's default proxy
        /// in use. A server without a scheme gets "http://", a missing port 80, and without
        /// authentication or a user name the process's own credentials are given.
        /// </summary>
        public static IWebProxy Proxy
        {
            get
            {
                var settings = ConfigFileHelper.LocalSetting;
                if (settings == null || !settings.HasProxy)
                {
                    return null;
                }

                string server = settings.ProxyServer.StartsWith("http") ? settings.ProxyServer : "http://" + settings.ProxyServer;
                string port = string.IsNullOrEmpty(settings.ProxyPort) ? "80" : settings.ProxyPort;
                ICredentials credentials = !settings.ProxyUseAuthentication || string.IsNullOrEmpty(settings.ProxyUsername)
                    ? CredentialCache.DefaultNetworkCredentials
                    : new NetworkCredential(settings.ProxyUsername, settings.ProxyPassword, settings.ProxyDomain);

                return new WebProxy(server + ":" + port, true, null, credentials);
            }
        }
    }
}
