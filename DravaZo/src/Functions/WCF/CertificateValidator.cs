/*
 * Adds a process-wide TLS check through ServicePointManager's callback, deciding for each
 * connection whether to accept the server certificate. SMTP connections are accepted only without
 * policy errors. Requests to the licensing endpoint are refused when the subject doesn't match and
 * a date check holds, and every web request's certificate is passed to SharedSettings for pinning
 * checks. Otherwise a certificate with no errors, or with the default thumbprint, passes. A
 * failing certificate is accepted only while WarnAboutInvalidCertificates is on, after a log entry
 * and a warning.
 */
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System;
using System.Net.Mail;
namespace DravaZo.Functions.WCF
{
    public static class CertificateValidator
    {
        public static void StartValidating()
        {
            // The += adds this handler to any callbacks already set, so calling StartValidating
            // twice adds it twice.
            ServicePointManager.ServerCertificateValidationCallback += delegate (object send, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                if (send is SmtpClient)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                }
                HttpWebRequest r = send as HttpWebRequest;
                if (r != null)
                {
                    if (r.Address.AbsoluteUri == "https://licensing.example/LicenseService/LicenseService.svc" && !(certificate.Subject.ToLowerInvariant().Contains("cn=licensing.example")) && System.DateTime.Now < DateTime.Parse("2020-12-12"))
                    {
                        Log.Instance.Error("The certificate of the license server had an incorrect public key.  This is not the certificate the license server is pinned to.\r\n" + certificate + " now=" + DateTime.Now.ToString());
                        return false;
                    }
                    SharedSettings.CheckCertificatesPinnedToExternalUrl(r.Address.AbsoluteUri, (X509Certificate2)certificate);
                }
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    return true;
                }
                // A certificate with policy errors still passes when its thumbprint equals
                // SharedSettings.DefaultSSLCertificateThumbprint.
                if (((X509Certificate2)certificate)?.Thumbprint == SharedSettings.DefaultSSLCertificateThumbprint)
                {
                    return true;
                }
                if (WarnAboutInvalidCertificates)
                {
                    Log.Instance.Warn("The SSL certificate did not pass validation due to '" + sslPolicyErrors.ToString() + "'.\r\nIf you do not trust the source of this service you should not use it.");
                    // ShowMessageToUserHandler is optional; when it is not set, only the log entry
                    // is written.
                    ShowMessageToUserHandler?.Invoke("The servers SSL certificate did not pass validation but you can still use it if you choose to.\r\n\r\nInvalid due to '" + sslPolicyErrors.ToString() + "'.\r\n\r\nIf you do not trust the source of this service you should not use it.");
                }
                // An invalid certificate is only used where the user is warned about it.
                return WarnAboutInvalidCertificates;
            };
        }
        public static Action<string> ShowMessageToUserHandler { get; set; }
        public static bool WarnAboutInvalidCertificates { get; set; }

        /// <summary>
        /// Keys are compared without regard to case.
        /// </summary>
        public static Dictionary<string, string> UrlCertificateMessages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
