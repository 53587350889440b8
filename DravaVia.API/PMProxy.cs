/*
 * Routes each request through the proxy URL returned by the DravaViaAPI.Instance.GetProxy callback
 * when that is non-empty, otherwise through the system default proxy with default credentials.
 * Returning the destination itself means a direct connection, which IsBypassed tests for.
 */
using System;
using System.Net;

namespace DravaVia.API
{
    public class PMProxy : IWebProxy
    {
        public ICredentials? Credentials
        {
            get { return CredentialCache.DefaultCredentials; }
            // Assigned credentials are ignored.
            set { }
        }

        public Uri? GetProxy(Uri destination)
        {
            if (DravaViaAPI.Instance != null && DravaViaAPI.Instance.GetProxy != null)
            {
                string newurl = DravaViaAPI.Instance.GetProxy(destination.AbsoluteUri);
                if (!string.IsNullOrEmpty(newurl))
                {
                    return new Uri(newurl);
                }
            }
            var originalproxy = WebRequest.DefaultWebProxy;
            // Skipping a default proxy that is itself a PMProxy avoids endless recursion into this
            // method.
            if (originalproxy == null || originalproxy is PMProxy)
            {
                return destination;
            }

            originalproxy.Credentials = CredentialCache.DefaultCredentials;

            return originalproxy.GetProxy(destination);
        }

        public bool IsBypassed(Uri host)
        {
            return GetProxy(host) == host;
        }
    }
}
