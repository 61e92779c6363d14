/*
 * Describes an HTTP receiver endpoint: URL sections, query string parameters, port and service
 * name. It also covers an SSL certificate from a file or a store, optional user name and password,
 * an optional client certificate, and flags for extracting parameters and URL sections.
 */
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Functions.Settings.Transformers;
using DravaZo.Workflow;
using DravaZo.Functions.Settings.Receivers;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Settings.Receivers
{
    public interface IHttpReceiverSetting : IReceiverWithResponseSetting, IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithTransformers
    {
        string GetURL();
        /// <summary>
        /// The overload's flag asks for + in place of the server name. In Windows HTTP URL
        /// reservations, + is the wildcard that matches any host.
        /// </summary>
        string GetURL(bool usePlusInsteadOfServerName);
        Dictionary<string, IVariableCreator> QueryStringParameters { get; set; }
        List<IVariableCreator> UrlSections { get; set; }

        bool UseSsl { get; set; }
        bool CertificateFromFile { get; set; }
        string CertificatePath { get; set; }
        string CertificatePassword { get; set; }
        StoreLocation CertificateStoreLocation { get; set; }
        StoreName CertificateStoreName { get; set; }
        /// <summary>
        /// StoreLocation, StoreName and X509FindType are the standard .NET types used to open an
        /// X509Store and search its certificates.
        /// </summary>
        X509FindType CertificateX509FindType { get; set; }
        string CertificateThumbPrint { get; set; }
        int Port { get; set; }
        string ServiceName { get; set; }
        bool Authentication { get; set; }
        string AuthenticationUserName { get; set; }
        string AuthenticationPassword { get; set; }
        bool ExtractParameters { get; set; }
        bool ExtractUrlSections { get; set; }
        bool UseDefaultSSLCertificate { get; set; }

        string ClientCertificateThumbPrint { get; set; }
        bool RequireClientCertificate { get; set; }

        bool UseIntegrationHostServiceAddress { get; set; }
    }
}
