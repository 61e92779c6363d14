using DravaZo.Dialogs;
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Functions.Settings.Receivers
{
    /// <summary>
    /// Settings define the behavior of an activity, these settings are set via the UI and saved. 
    /// The task of making an executable activity from these settings is that of the <see cref="ISettingFunctionProvider"/>
    /// </summary>
    /// <remarks>
    /// Name your <see cref="ISetting"/> class the same as the function that processes the activity but with the word 'setting' on the end. 
    /// e.g. Filter activity - FilterSetting
    /// </remarks>
    /// <seealso cref="ISetting" />
    [Serializable]
    public class WebServiceReceiverSetting : ReceiverWithResponseSetting, IWebServiceReceiverSetting
    {
        /// <summary>
        /// Gets or sets a value indicating whether to use the default SSL certificate.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use default SSL certificate]; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(true)]
        public bool UseDefaultSSLCertificate { get; set; } = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebServiceReceiverSetting"/> class.
        /// </summary>
        public WebServiceReceiverSetting()
        {
            // The optional plain-HTTP localhost endpoint is off by default. Its port defaults to
            // 8081, one above the main port.
            UseSsl = false;
            IncludeHttpLocalHostEndpoint = false;
            CertificateFromFile = true;
            CertificatePath = "";
            CertificatePassword = "";
            // These store-lookup defaults only matter when CertificateFromFile is false.
            CertificateStoreLocation = StoreLocation.LocalMachine;
            CertificateStoreName = StoreName.My;
            CertificateX509FindType = X509FindType.FindByThumbprint;
            CertificateThumbPrint = "";
            Port = 8080;
            // This port has to differ from Port when the localhost endpoint is enabled, because
            // both endpoints listen on the same machine.
            LocalHostEndpointPort = 8081;
            ServiceName = "DravaZo";
            Authentication = false;
            AddIncomingMessageToCurrentTab = true;
            TransformersNotAvailable = false;

            // The base class default is overridden here. It must match the [DefaultValue(true)] on
            // the override below so that a value left out on save comes back correctly.
            ReturnCustomResponse = true; // default http provider to true because it's expected.
        }

        /// <summary>
        /// Gets or sets a value indicating whether a custom response is returned.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [return custom response]; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(true)]
        public override bool ReturnCustomResponse { get => base.ReturnCustomResponse; set => base.ReturnCustomResponse = value; }

        /// <summary>
        /// Gets or sets the name of the connection.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public override string Name { get; set; }

        /// <summary>
        /// Gets the fully qualified name of the dialog class used to edit this receiver. Best practice is to use nameof()
        /// </summary>
        /// <returns></returns>
        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditWebServiceReceiverConnectionSetting"; }
        }

        /// <summary>
        /// Get the namespace and type of the function provider
        /// </summary>
        /// <value>
        /// The fully qualified name of an <see cref="ISettingFunctionProvider"/> type. Best practice is to use nameof() e.g. nameof(MyNamespace.MyClass.MyType)
        /// </value>
        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.Receivers.WebServiceReceiver"; }
        }

        /// <summary>
        /// Returns detailed information describing this setting. This detail is shown in the user interface.
        /// </summary>
        /// <returns>
        /// A long string indicating what this activity does.
        /// </returns>
        public override string Details
        {
            get
            {
                // When ServiceName is null, empty or whitespace, the summary falls back to "Web
                // Service".
                var serviceStatement = "Web Service";
                if (!String.IsNullOrWhiteSpace(ServiceName))
                {
                    serviceStatement = ServiceName;
                }
                // Port is always shown here, even though the localhost endpoint may also be
                // listening on its own port.
                return ("Receive " + MessageType.GetEnumDescription() + " with " + serviceStatement.TruncateString(30) + " WCF:" + Port.ToString());
            }
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <returns></returns>
        public string GetURL()
        {
            return GetURL(UseSsl, Port, ServiceName);
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <returns></returns>
        public string GetURL(bool usePlusInsteadOfServerName)
        {
            return GetURL(UseSsl, Port, ServiceName, usePlusInsteadOfServerName);
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <returns></returns>
        public static string GetURL(bool useSsl, int port, string serviceName)
        {
            return GetURL(useSsl, port, serviceName, false);
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <returns></returns>
        public static string GetURL(bool useSsl, int port, string serviceName, bool usePlusInsteadOfServerName)
        {
            string actualServerName = System.Environment.MachineName;
            string httpProtocol = "http";
            if (useSsl == true)
            {
                httpProtocol = "https";
            }
            return String.Format("{0}://{1}:{2}/{3}", httpProtocol, usePlusInsteadOfServerName ? "+" : actualServerName, port, serviceName);
        }

        /// <summary>
        /// The type name of the http/media type of the content that is sent from this activity.
        /// http://www.iana.org/assignments/media-types/media-types.xhtml#text
        /// E.g. text/plain, text/csv, text/html, application/json, application/xml
        /// </summary>
        /// <returns>
        /// A string indicating a type of connection the application makes to get data, this data shows up in the UI.
        /// </returns>
        public override string ConnectionTypeName
        {
            get { return "WebService"; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use SSL for the http connection
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use SSL]; otherwise, <c>false</c>.
        /// </value>
        public bool UseSsl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this should have a http localhost endpoint.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [include HTTP local host endpoint]; otherwise, <c>false</c>.
        /// </value>
        public bool IncludeHttpLocalHostEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the local host endpoint port.
        /// </summary>
        /// <value>
        /// The local host endpoint port.
        /// </value>
        public int LocalHostEndpointPort { get; set; }

        /// <summary>
        /// Gets or sets whether the certificateThumbprint is used or a certificate file.
        /// </summary>
        /// <value>
        /// <c>true</c> if [certificate from file]; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(true)]
        public bool CertificateFromFile { get; set; }

        /// <summary>
        /// Gets or sets the certificate path.
        /// </summary>
        /// <value>
        /// The certificate path.
        /// </value>
        public string CertificatePath { get; set; }

        /// <summary>
        /// Gets or sets the certificate password.
        /// </summary>
        /// <value>
        /// The certificate password.
        /// </value>
        public string CertificatePassword { get; set; }

        /// <summary>
        /// Gets or sets the certificate store location.
        /// </summary>
        /// <value>
        /// The certificate store location.
        /// </value>
        public StoreLocation CertificateStoreLocation { get; set; }

        /// <summary>
        /// Gets or sets the name of the certificate store.
        /// </summary>
        /// <value>
        /// The name of the certificate store.
        /// </value>
        public StoreName CertificateStoreName { get; set; }
        /// <summary>
        /// Gets or sets the type of the certificate X509 find.
        /// </summary>
        /// <value>
        /// The type of the certificate X509 find.
        /// </value>
        public X509FindType CertificateX509FindType { get; set; }

        /// <summary>
        /// Gets or sets the certificate thumb print.
        /// </summary>
        /// <value>
        /// The certificate thumb print.
        /// </value>
        public string CertificateThumbPrint { get; set; }

        /// <summary>
        /// Gets or sets the port number.
        /// </summary>
        /// <value>
        /// The port number.
        /// </value>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the name of the http service once the uri is constructed. (http://machinename:port/serviceName)
        /// </summary>
        /// <value>
        /// The name of the service.
        /// </value>
        public string ServiceName { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this uses authentication.
        /// </summary>
        /// <value>
        ///   <c>true</c> if authentication; otherwise, <c>false</c>.
        /// </value>
        public bool Authentication { get; set; }
        /// <summary>
        /// Gets or sets the authentication user name.
        /// </summary>
        /// <value>
        /// The authentication user name.
        /// </value>
        public string AuthenticationUserName { get; set; }
        /// <summary>
        /// Gets or sets the authentication password.
        /// </summary>
        /// <value>
        /// The authentication password.
        /// </value>
        public string AuthenticationPassword { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this webservice makes use of soap 1.1 (false) or soap 1.2 (true)
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use soap1.2.]; otherwise, <c>false</c>.
        /// </value>
        public bool UseSoap12 { get; set; }
    }
}
