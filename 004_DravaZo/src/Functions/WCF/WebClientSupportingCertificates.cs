using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using DravaZo.Functions.Settings.Senders;
namespace DravaZo.Functions.WCF
{
    /// <summary>
    /// WebClient that applies a timeout, pre-authentication and an optional client certificate to
    /// each request.
    /// </summary>
    public class WebClientSupportingCertificates : WebClient
    {
        public int TimeoutMilliseconds { get; set; } = 15000;
        public WebClientSupportingCertificates(int timeoutMilliseconds, bool useAuthenticationCertificate, string certificateThumbPrint, bool preAuthenticate)
        {
            // 0 means the default of 15000 ms. Other values, including negatives, are passed on
            // unchanged.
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
            WebRequest w = base.GetWebRequest(uri);
            // Timeout covers getting the response, and ReadWriteTimeout covers stream reads and
            // writes. Both use the same value.
            w.Timeout = TimeoutMilliseconds;
            if (w is HttpWebRequest)
            {
                ((HttpWebRequest)w).ReadWriteTimeout = TimeoutMilliseconds;
                ((HttpWebRequest)w).PreAuthenticate = PreAuthenticate;
            }
            if (UseAuthenticationCertificate)
            {
                // The certificate is looked up on every request, and it is attached only to HTTP
                // requests.
                X509Certificate2 cert = EnvironmentFunctions.Instance.GetCertificateFromCertificateStore(CertificateThumbPrint);
                if (w is HttpWebRequest)
                {
                    (w as HttpWebRequest).ClientCertificates.Add(cert);
                }
            }
            return w;
        }
        public static void SetWebClientProxy(WebClient client, ProxySettings useProxy, string proxyAddress, string proxyUserName, string proxyPassword)
        {
            switch (useProxy)
            {
                // This sets the client's credentials to the defaults and leaves Proxy as it was.
                case ProxySettings.UseDefaultProxy:
                    client.UseDefaultCredentials = true;
                    break;
                case ProxySettings.ManualProxy:
                    WebProxy proxy = new WebProxy();
                    // Needs an absolute URI. A null or relative address throws here.
                    proxy.Address = new Uri(proxyAddress);
                    proxy.Credentials = new NetworkCredential(proxyUserName, proxyPassword);
                    proxy.UseDefaultCredentials = false;
                    proxy.BypassProxyOnLocal = false;
                    client.Proxy = proxy;
                    break;
                case ProxySettings.None:
                    // A null Proxy makes the client connect directly.
                    client.Proxy = null;
                    break;
            }
        }
    }
}
