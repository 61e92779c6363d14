/*
 * Extends WebClient so every request it creates gets the configured timeout for both the response
 * and stream reads, the pre-authenticate flag, and, if enabled, a client certificate looked up by
 * thumbprint in the certificate store. A static helper applies one of three proxy modes to any
 * WebClient. The properties are read as each request is created, so changing them affects only
 * later requests.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using DravaZo.Functions.Settings.Senders;
namespace DravaZo.Functions.WCF
{
    public class WebClientSupportingCertificates : WebClient
    {
        /// <summary>
        /// The default is 15000 ms, and the constructor also turns 0 into that value; other values,
        /// negative ones included, are kept as given.
        /// </summary>
        public int TimeoutMilliseconds { get; set; } = 15000;
        public WebClientSupportingCertificates(int timeoutMilliseconds, bool useAuthenticationCertificate, string certificateThumbPrint, bool preAuthenticate)
        {
            if (timeoutMilliseconds == 0)
            {
                timeoutMilliseconds = 15000;
            }
            TimeoutMilliseconds = timeoutMilliseconds;
            UseAuthenticationCertificate = useAuthenticationCertificate;
            CertificateThumbPrint = certificateThumbPrint;
            PreAuthenticate = preAuthenticate;
        }
        public bool UseAuthenticationCertificate { get; set; }
        public string CertificateThumbPrint { get; set; }
        public bool PreAuthenticate { get; set; }
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest request = base.GetWebRequest(uri);
            // Timeout limits the wait for the response, while ReadWriteTimeout limits reads and
            // writes on the stream, so both use the same value.
            request.Timeout = TimeoutMilliseconds;
            if (request is HttpWebRequest)
            {
                ((HttpWebRequest)request).ReadWriteTimeout = TimeoutMilliseconds;
                ((HttpWebRequest)request).PreAuthenticate = PreAuthenticate;
            }
            if (UseAuthenticationCertificate)
            {
                // The certificate is fetched from the store on every request and added only to
                // HTTP requests.
                X509Certificate2 cert = EnvironmentFunctions.Instance.GetCertificateFromCertificateStore(CertificateThumbPrint);
                if (request is HttpWebRequest)
                {
                    (request as HttpWebRequest).ClientCertificates.Add(cert);
                }
            }
            return request;
        }
        public static void SetWebClientProxy(WebClient client, ProxySettings useProxy, string proxyAddress, string proxyUserName, string proxyPassword)
        {
            switch (useProxy)
            {
                // Default mode only turns on default credentials and leaves Proxy at the
                // WebClient's default.
                case ProxySettings.UseDefaultProxy:
                    client.UseDefaultCredentials = true;
                    break;
                case ProxySettings.ManualProxy:
                    WebProxy proxy = new WebProxy();
                    // new Uri throws on a null or badly formed address, so a manual proxy needs a
                    // full absolute address.
                    proxy.Address = new Uri(proxyAddress);
                    proxy.Credentials = new NetworkCredential(proxyUserName, proxyPassword);
                    proxy.UseDefaultCredentials = false;
                    proxy.BypassProxyOnLocal = false;
                    client.Proxy = proxy;
                    break;
                // A null proxy sends requests directly; any other enum value leaves the client
                // unchanged.
                case ProxySettings.None:
                    client.Proxy = null;
                    break;
            }
        }
    }
}
