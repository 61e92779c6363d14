/*
 * Web service receiver endpoint: URL, port and service name, and optional SSL with a certificate
 * from a file or a store. It also has an optional localhost HTTP endpoint with its own port, user
 * name and password authentication, and a SOAP 1.2 choice.
 */
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Functions.Settings.Transformers;
using DravaZo.Workflow;
using DravaZo.Functions.Settings.Receivers;
using System.Security.Cryptography.X509Certificates;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Settings.Receivers
{
    public interface IWebServiceReceiverSetting : IReceiverWithResponseSetting, IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithTransformers
    {
        string GetURL();
        /// <summary>
        /// As on the HTTP receiver, the flag asks for + instead of the server name, the wildcard
        /// host in Windows HTTP URL reservations.
        /// </summary>
        string GetURL(bool usePlusInsteadOfServerName);

        bool UseSsl { get; set; }
        bool IncludeHttpLocalHostEndpoint { get; set; }
        int LocalHostEndpointPort { get; set; }
        bool CertificateFromFile { get; set; }
        string CertificatePath { get; set; }
        string CertificatePassword { get; set; }
        StoreLocation CertificateStoreLocation { get; set; }
        StoreName CertificateStoreName { get; set; }
        X509FindType CertificateX509FindType { get; set; }
        string CertificateThumbPrint { get; set; }
        int Port { get; set; }
        string ServiceName { get; set; }
        bool Authentication { get; set; }
        string AuthenticationUserName { get; set; }
        string AuthenticationPassword { get; set; }
        bool UseSoap12 { get; set; }
        bool UseDefaultSSLCertificate { get; set; }
    }
}
