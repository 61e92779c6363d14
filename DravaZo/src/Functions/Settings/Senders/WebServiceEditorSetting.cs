using System;
using System.ComponentModel;
using System.Collections.Generic;
using DravaZo.Dialogs;
using Newtonsoft.Json.Serialization;
using DravaZo.Functions.Settings.Filters;
using DravaZo.Functions.WCF;
using Newtonsoft.Json;

namespace DravaZo.Functions.Settings.Senders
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
    public class WebServiceEditorSetting : EditorSendingBehaviourSetting, IWebServiceEditorSetting
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WebServiceEditorSetting"/> class.
        /// </summary>
        public WebServiceEditorSetting()
        {
            // The timeout defaults to 30 seconds. Upgrade sets the same value on settings saved
            // before version 2, so the two places must be changed together.
            LoadResult = false; 
            MessageType = DravaZo.Functions.MessageTypes.XML;
            TimeoutSeconds = 30;
            // New settings use the default proxy, so ProxyAddress and the proxy credentials are
            // ignored until the user picks another option.
            UseProxy = ProxySettings.UseDefaultProxy;
        }
        /// <summary>
        /// Gets or sets whether the result is loaded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [load result]; otherwise, <c>false</c>.
        /// </value>
        public bool LoadResult { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to wait for response.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [wait for response]; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;

        /// <summary>
        /// Gets the fully qualified name of the dialog class used to edit this editor. Best practice is to use nameof()
        /// </summary>
        /// <returns></returns>
        public override string SettingDialogType
        {
            // Dialog type name as a string; it lives under the EditorSendingBehaviors namespace,
            // not under Dialogs directly.
            get { return "DravaZo.Dialogs.EditorSendingBehaviors.EditWebServiceEditorSetting"; }
        }

        /// <summary>
        /// Get the namespace and type of the function provider
        /// </summary>
        /// <value>
        /// The fully qualified name of an <see cref="ISettingFunctionProvider"/> type. Best practice is to use nameof() e.g. nameof(MyNamespace.MyClass.MyType)
        /// </value>
        public override string FunctionProviderType
        {
            // Provider type name as a string; it must match the provider class exactly.
            get { return "DravaZo.Functions.EditorSendingBehaviors.WebServiceEditor"; }
        }

        /// <summary>
        /// Gets or sets the response message template.
        /// </summary>
        /// <value>
        /// The response message template.
        /// </value>
        public string ResponseMessageTemplate { get; set; }


        /// <summary>
        /// Gets a value indicating whether we are expecting the response type to be a different messagetype.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [different response message type]; otherwise, <c>false</c>.
        /// </value>
        public virtual bool DifferentResponseMessageType { get; }

        /// <summary>
        /// Gets the response message type.
        /// </summary>
        /// <value>
        /// The response type of the message.
        /// </value>
        public DravaZo.Functions.MessageTypes ResponseMessageType { get;  }

        /// <summary>
        /// Gets or sets the server.
        /// </summary>
        /// <value>
        /// The server.
        /// </value>
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the wsdl.
        /// </summary>
        /// <value>
        /// The WSDL used for connecting to the web service.
        /// </value>
        public string Wsdl { get; set; }

        /// <summary>
        /// Gets or sets the name of the service to call.
        /// </summary>
        /// <value>
        /// The name of the service.
        /// </value>
        public string ServiceName { get; set; }

        /// <summary>
        /// Gets or sets the action to call.
        /// </summary>
        /// <value>
        /// The action.
        /// </value>
        public string Action { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this webservice makes use of soap 1.1 (false) or soap 1.2 (true)
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use soap1.2.]; otherwise, <c>false</c>.
        /// </value>
        public bool UseSoap12 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [pass authentication in soap header].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [pass authentication in soap header]; otherwise, <c>false</c>.
        /// </value>
        public bool PassAuthenticationInSoapHeader { get; set; }
        /// <summary>
        /// Gets or sets the web service operation.
        /// </summary>
        /// <value>
        /// The operation.
        /// </value>
        public WebServiceOperation Operation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the web service is configured manually.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [manual configuration]; otherwise, <c>false</c>.
        /// </value>
        public bool ManualConfiguration { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether authentication is used.
        /// </summary>
        /// <value>
        ///   <c>true</c> if authentication; otherwise, <c>false</c>.
        /// </value>
        public bool Authentication { get; set; }

        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [use authentication certificate].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use authentication certificate]; otherwise, <c>false</c>.
        /// </value>
        public bool UseAuthenticationCertificate { get; set; }

        /// <summary>
        /// Gets or sets the authentication certificate thumbprint that should be used to authenticate this web service client.
        /// </summary>
        /// <value>
        /// The authentication certificate thumbprint.
        /// </value>
        public string AuthenticationCertificateThumbprint { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to pre authenticate.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [pre authenticate]; otherwise, <c>false</c>.
        /// </value>
        public bool PreAuthenticate { get; set; }

        /// <summary>
        /// Gets or sets the proxy settings.
        /// </summary>
        /// <value>
        /// The proxy settings.
        /// </value>
        public ProxySettings UseProxy { get; set; }

        /// <summary>
        /// Gets or sets the proxy server.
        /// </summary>
        /// <value>
        /// The proxy server.
        /// </value>
        public string ProxyAddress { get; set; }
        /// <summary>
        /// Gets or sets the name of the proxy user.
        /// </summary>
        /// <value>
        /// The name of the proxy user.
        /// </value>
        public string ProxyUserName { get; set; }
        /// <summary>
        /// Gets or sets the proxy password.
        /// </summary>
        /// <value>
        /// The proxy password.
        /// </value>
        public string ProxyPassword { get; set; }

        /// <summary>
        /// Gets or sets the timeout in seconds.
        /// </summary>
        /// <value>
        /// The timeout seconds.
        /// </value>
        public int TimeoutSeconds { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use default credentials.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [UseDefaultCredentials]; otherwise, <c>false</c>.
        /// </value>
        public bool UseDefaultCredentials { get; set; }


        /// <summary>
        /// Encoding objects are kept out of both binary and JSON serialization and are not saved
        /// with the setting.
        /// </summary>
        [NonSerialized]
        private System.Text.Encoding messageEncoding;
        /// <summary>
        /// Gets or sets the message encoding to use when converting the binary input and ouput to strings.
        /// </summary>
        /// <value>
        /// The message encoding.
        /// </value>
        [JsonIgnore()]
        public System.Text.Encoding MessageEncoding
        {
            // Until an encoding is assigned, the getter asks Helpers for a BOM-detecting encoding.
            get { return messageEncoding ?? Helpers.GetEncoding(detectEncodingFromByteOrderMarks: true); }
            set
            {
                messageEncoding = value;
            }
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
                // Precedence of the label: the operation name comes first, then the service name,
                // then the fixed text. Example: service "PatientService" with operation
                // "GetPatient" shows as the spaced-out form of GetPatient, followed by "(WCF)".
                var details = "Call Web Service";
                if (!string.IsNullOrEmpty(ServiceName))
                {
                    details = Helpers.CamelCaseToText(ServiceName);
                    if(Operation != null)
                        details = Helpers.CamelCaseToText(Operation.Name);
                }
                else
                {
                    if(Operation != null)
                        details = Helpers.CamelCaseToText(Operation.Name);
                }
                return details + " (WCF)";
            }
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
            get { return "Web Service Sender"; }
        }

        /// <summary>
        /// Returns whether Response will be available on the SendResult
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [response not available]; otherwise, <c>false</c>.
        /// </returns>
        public bool ResponseNotAvailable
        {
            get
            {
                // This is the inverse of WaitForResponse, so no response is available when the
                // call does not wait for one.
                if(WaitForResponse == true)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Gets the automatic sender instances.
        /// </summary>
        /// <param name="settingsBeingEdited">The settings being edited.</param>
        /// <returns></returns>
        public List<ISetting> GetAutomaticSenderInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> instances = new List<ISetting>();
            // A setting that is open in the editor takes precedence over the saved one, so unsaved
            // edits are used. The id is looked up through the filter store.
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(AutomaticSendSettings))
            {
                instances.Add(settingsBeingEdited[AutomaticSendSettings]);
            }
            else
            {
                // When the setting is not found, the list stays empty rather than holding a null
                // entry.
                ISetting automaticSendSettingInstance = FunctionHelpers.GetFilterSettingById(AutomaticSendSettings);
                if (automaticSendSettingInstance != null)
                {
                    instances.Add(automaticSendSettingInstance);
                }
            }

            return instances;
        }

        /// <summary>
        /// Gets the source provider instances.
        /// </summary>
        /// <param name="settingsBeingEdited">The settings being edited.</param>
        /// <returns></returns>
        public List<ISetting> GetSourceProviderInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> instances = new List<ISetting>();
            // A setting that is open in the editor takes precedence. Otherwise the id is looked up
            // through the transformer store.
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(SourceProviderSettings))
            {
                instances.Add(settingsBeingEdited[SourceProviderSettings]);
            }
            else
            {
                // When the setting is not found, the list stays empty rather than holding a null
                // entry.
                ISetting sourceProviderSettingInstance = FunctionHelpers.GetTransformerSettingById(SourceProviderSettings);
                if (sourceProviderSettingInstance != null)
                {
                    instances.Add(sourceProviderSettingInstance);
                }
            }

            return instances;
        }

        /// <summary>
        /// Perform any upgrade to this setting required. If this setting has changed since saving, you can use this to
        /// upgrade it to the latest requirements.
        /// </summary>
        /// <returns>
        /// Log information about the upgrade if there is any. 
        /// </returns>
        public override string Upgrade()
        {
            // Settings saved before version 2 get the 30-second timeout, whatever value they
            // loaded with. The base upgrade then runs after this step.
            if (this.Version < 2)
            {
                this.TimeoutSeconds = 30;
            }
            return base.Upgrade();
        }
    }

#pragma warning restore IDE1006 // Naming Styles
}
