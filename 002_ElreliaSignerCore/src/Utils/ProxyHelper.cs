/*
 * Builds a web proxy from the loaded configuration's proxy settings, or returns null when no proxy
 * is configured.
 */
namespace Elrelia.Signer.Core.Utils
{
    using System;
    using System.Net;

    public static class ProxyHelper
    {
        public static IWebProxy GetProxy()
        {
            ProxyConfiguration config = Configuration.Load().Proxy;

            if (!config.UsesProxy)
                return null;

            var webProxy = new WebProxy();
            // The Uri constructor throws if ProxyURL is not a valid absolute URI.
            webProxy.Address = new Uri(config.ProxyURL);
            webProxy.BypassProxyOnLocal = true;

            // Uses the logged-on user's credentials, otherwise the stored username and password.
            if (config.UsesDefaultCredentials)
                webProxy.Credentials = CredentialCache.DefaultCredentials;
            else
            {
                webProxy.Credentials = new NetworkCredential(config.ConnectionUsername, config.ConnectionPassword);
            }
        
            return webProxy;
        }
    }
}
