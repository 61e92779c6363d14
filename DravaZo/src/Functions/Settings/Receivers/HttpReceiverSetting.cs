using DravaZo.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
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
    public class HttpReceiverSetting : ReceiverWithResponseSetting, IHttpReceiverSetting
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpReceiverSetting"/> class.
        /// </summary>
        public HttpReceiverSetting()
        {
            // Both extraction collections start empty so GetVariables can enumerate them without a
            // null check.
            QueryStringParameters = new Dictionary<string, IVariableCreator>();
            UrlSections = new List<IVariableCreator>();
            UseSsl = false;
            CertificateFromFile = true;
            CertificatePath = "";
            CertificatePassword = "";
            // These store-lookup defaults only matter when CertificateFromFile is false. The
            // certificate is then searched for by thumbprint in the machine's personal store.
            CertificateStoreLocation = StoreLocation.LocalMachine;
            CertificateStoreName = StoreName.My;
            CertificateX509FindType = X509FindType.FindByThumbprint;
            CertificateThumbPrint = "";
            Port = 8080;
            ServiceName = "DravaZo";
            Authentication = false;
            AddIncomingMessageToCurrentTab = true;
            TransformersNotAvailable = false;

            // The base class default is overridden here. The [DefaultValue(true)] on the override
            // below must stay in step with this line; if they differ, a value equal to the
            // declared default may be left out on save and then come back wrong on load.
            ReturnCustomResponse = true; // default http provider to true because it's expected.
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use the default SSL certificate.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use default SSL certificate]; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(true)]
        public bool UseDefaultSSLCertificate { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether a custom response is returned.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [return custom response]; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(true)]
        public override bool ReturnCustomResponse { get => base.ReturnCustomResponse; set => base.ReturnCustomResponse = value; }

        /// <summary>
        /// Gets or sets the query string parameters that will be extracted from the URI query string (?key1=value1&amp;key2=value2..)
        /// </summary>
        /// <value>
        /// The query string parameters.
        /// </value>
        public Dictionary<string, IVariableCreator> QueryStringParameters { get; set; }

        /// <summary>
        /// Gets or sets the url sections that will be extracted from the URI sections (/a/b/c..)
        /// </summary>
        /// <value>
        /// The url sections.
        /// </value>
        public List<IVariableCreator> UrlSections { get; set; }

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
            get { return "DravaZo.Dialogs.EditHttpReceiverConnectionSetting"; }
        }

        /// <summary>
        /// Get the namespace and type of the function provider
        /// </summary>
        /// <value>
        /// The fully qualified name of an <see cref="ISettingFunctionProvider"/> type. Best practice is to use nameof() e.g. nameof(MyNamespace.MyClass.MyType)
        /// </value>
        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.Receivers.HttpReceiver"; }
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
                // When ServiceName is null, empty or whitespace, the summary falls back to the
                // word "HTTP".
                var serviceStatement = "HTTP";
                if (!String.IsNullOrWhiteSpace(ServiceName))
                {
                    serviceStatement = ServiceName;
                }

                string port;

                // The port is left out when the integration host's address is used, because Port
                // does not apply in that case.
                if (UseIntegrationHostServiceAddress == true)
                {
                    port = "";
                }
                else
                {
                    port = (UseSsl ? " HTTPS:" : " HTTP:") + Port.ToString();
                }

                // Long service names are cut to 30 characters to keep the UI summary short.
                // Example: "Receive <type> with DravaZo HTTP:8080".
                return ("Receive " + MessageType.GetEnumDescription() + " with " + serviceStatement.TruncateString(30) + port);
            }
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <returns></returns>
        public string GetURL()
        {
            // Uses the saved SSL, port and service name, with the machine name as the host.
            return GetURL(UseSsl, Port, ServiceName);
        }

        /// <summary>
        /// Gets the URL with the option to replace the machine name with a plus (used for binding to all address at a port).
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
            // The machine name is lowercased, so the host part of the URL is the same whatever
            // case the OS reports.
            string actualServerName = System.Environment.MachineName.ToLower();
            string httpProtocol = "http";
            if (useSsl == true)
            {
                httpProtocol = "https";
            }
            string url = String.Format("{0}://{1}:{2}/{3}", httpProtocol, usePlusInsteadOfServerName ? "+" : actualServerName, port, serviceName.Replace(" ", "%20"));
            // A trailing slash is always added. An HTTP listener prefix must end with "/", and the
            // same form gives one consistent URL whatever ServiceName ends with.
            if (!url.EndsWith("/", StringComparison.Ordinal)) url += "/";
            return url;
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
            get { return "Http"; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use SSL for the http connection
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use SSL]; otherwise, <c>false</c>.
        /// </value>
        public bool UseSsl { get; set; }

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
        /// Gets or sets the thumb print of the certificate used to authenticate inbound client requests.
        /// </summary>
        /// <value>
        /// The client certificate thumb print.
        /// </value>
        public string ClientCertificateThumbPrint { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this requires the client certificate to be passed by the client.
        /// </summary>
        /// <value>
        ///   <c>true</c> if require client certificate; otherwise, <c>false</c>.
        /// </value>
        public bool RequireClientCertificate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the integration host service address.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use integration host service address]; otherwise, <c>false</c>.
        /// </value>
        public bool UseIntegrationHostServiceAddress { get; set; }

        /// <summary>
        /// Gets or sets the port number.
        /// </summary>
        /// <value>
        /// The port number.
        /// </value>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the name of the http service once the uri is constructed. (http://machinename:port/serviceName/)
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
        /// Gets or sets whether to extract query string parameters.
        /// </summary>
        /// <value>
        /// <c>true</c> if [extract parameters]; otherwise, <c>false</c>.
        /// </value>
        public bool ExtractParameters { get; set; }

        /// <summary>
        /// Gets or sets whether to extract http url sections.
        /// </summary>
        /// <value>
        /// <c>true</c> if [extract url sections]; otherwise, <c>false</c>.
        /// </value>
        public bool ExtractUrlSections { get; set; }

        /// <summary>
        /// Gets any variables this setting has.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            // A new dictionary is built on every call, so edits to the extraction settings show up
            // straight away. Fixed system variables go in first.
            Dictionary<string, IVariableCreator> variables = new Dictionary<string, IVariableCreator>();

            // The sample values give the UI a value to show for each variable at design time.
            variables["HttpMethod"] = new VariableCreator("HttpMethod", "POST", true, VariableTypes.System);
            variables["ClientIP"] = new VariableCreator("ClientIP", "127.0.0.1", true, VariableTypes.System);

            if (ExtractParameters)
            {
                // A query-string key named HttpMethod or ClientIP replaces the system variable of
                // that name, because later assignments overwrite earlier ones.
                foreach (var queryStringParameter in this.QueryStringParameters)
                {
                    variables[queryStringParameter.Key] = queryStringParameter.Value;
                }
            }

            if (ExtractUrlSections)
            {
                // URL sections are keyed by their VariableName and are added last, so they
                // overwrite any earlier entry with the same name.
                foreach (var urlSection in this.UrlSections)
                {
                    variables[urlSection.VariableName] = urlSection;
                }
            }

            return variables;
        }
    }
}
