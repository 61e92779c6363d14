/*
 * Holds the configuration a workflow step needs to call an HTTP endpoint, from connection and
 * credential options to proxy, timeout, headers and message encoding. The server address can
 * contain workflow variables, which are resolved per run against the workflow instance. The dialog
 * type and the provider type are given as type-name strings for the host to resolve. Upgrade and
 * SwapActivityIds adjust the stored values when old settings are loaded or a step is given new
 * activity ids.
 */
using DravaZo.Dialogs;
using DravaZo.Functions;
using DravaZo.Functions.Senders;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Text;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Settings for a step that calls an HTTP endpoint. Headers reuse DatabaseSettingParameter.
    /// </summary>
    [Serializable]
    public class HttpSenderSetting : SenderWithResponseSetting, ISenderWithResponseSetting, ISenderSetting, IFunctionWithMessageSetting, IHttpSenderSetting
    {
        /// <summary>
        /// The defaults give a plain-text POST with a 30 second timeout through the default proxy.
        /// WaitForResponse gets its true default from its own initializer.
        /// </summary>
        public HttpSenderSetting() : base()
        {
            ContentType = "text/plain";
            Method = HttpMethods.POST;
            TimeoutSeconds = 30;
            UseProxy = ProxySettings.UseDefaultProxy;
        }

        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;



        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditHttpSenderSetting";
            }
        }
        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Senders.HttpSender";
            }
        }
        public string Server { get; set; }
        /// <summary>
        /// Resolves the variables in Server against the given instance at run time. Server itself
        /// is never reassigned here.
        /// </summary>
        public string ServerRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(Server);
        }
        public HttpMethods Method { get; set; }
        public string ContentType { get; set; }

        public bool Authentication { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseAuthenticationCertificate { get; set; }
        public string AuthenticationCertificateThumbprint { get; set; }
        public bool PreAuthenticate { get; set; }
        public ProxySettings UseProxy { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        /// <summary>
        /// Timeouts are in seconds, with 30 as the default.
        /// </summary>
        [DefaultSettingValue("30")]
        public int TimeoutSeconds { get; set; }
        public bool UseDefaultCredentials { get; set; }
        /// <summary>
        /// Each header is stored as a DatabaseSettingParameter. The constructor leaves this list
        /// unset, so code that reads it must allow for null.
        /// </summary>
        public List<DatabaseSettingParameter> Headers { get; set; }


        public string Encoding { get; set; }
        /// <summary>
        /// This field is not serialized. Only an encoding assigned at run time is held here; the
        /// name in Encoding is what persists.
        /// </summary>
        [NonSerialized]
        private Encoding messageEncoding;

        /// <summary>
        /// An assigned encoding is read back; without one, the encoding named by Encoding, else
        /// Helpers.GetEncoding(true).
        /// </summary>
        [JsonIgnore]
        public Encoding MessageEncoding
        {
            get
            {
                // Example: with nothing assigned and Encoding set to "utf-8", the getter returns
                // System.Text.Encoding.GetEncoding("utf-8"). A name that encoding lookup does not
                // know makes that call throw.
                return messageEncoding ?? (string.IsNullOrEmpty(Encoding) ? Helpers.GetEncoding(true) : System.Text.Encoding.GetEncoding(Encoding));
            }
            set
            {
                this.messageEncoding = value;
            }
        }

        public override string Details
        {
            get {
                // Shows the server address when one is set, and a generic label otherwise.
                string details = "Call Http Service";
                if (!string.IsNullOrEmpty(this.Server))
                    details = @"Call " + this.Server;
                return details;
            }
        }
        public override string ConnectionTypeName
        {
            get { return "Http Sender"; }
        }
        /// <summary>
        /// A response is only available to later steps when the step waits for one.
        /// </summary>
        public override bool ResponseNotAvailable
        {
            get
            {
                if (!this.WaitForResponse)
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Settings older than version 2 get TimeoutSeconds set to 30 before the base upgrade runs,
        /// overwriting any stored value.
        /// </summary>
        public override string Upgrade()
        {

            if (this.Version < 2)
            {
                this.TimeoutSeconds = 30;
            }
            return base.Upgrade();
        }
        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            // Rewrites the activity references inside MessageTemplate through the map from old to
            // new ids. The base class then swaps its own ids, so references in the template follow
            // the same mapping.
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);

            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
