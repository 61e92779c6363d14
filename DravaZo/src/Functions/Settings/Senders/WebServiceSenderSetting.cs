/*
 * Holds the configuration for a sender that calls a SOAP web service through WCF. It stores the
 * endpoint, WSDL, service, action, chosen operation, SOAP version, credentials, client
 * certificate, proxy and timeout. The constructor seeds a 30-second timeout and the default proxy.
 * Upgrade forces that timeout onto settings stored before version 2. ResponseNotAvailable mirrors
 * WaitForResponse, and Details builds a readable label from the operation or service name.
 */
using DravaZo.Dialogs;
using DravaZo.Functions;
using DravaZo.Functions.Senders;
using DravaZo.Functions.WCF;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.Senders
{
    [Serializable]
    public class WebServiceSenderSetting : SenderWithResponseSetting,ISenderWithResponseSetting, ISenderSetting, IFunctionWithMessageSetting, IWebServiceSenderSetting
    {
        public WebServiceSenderSetting() : base()
        {
            TimeoutSeconds = 30;
            UseProxy = ProxySettings.UseDefaultProxy;
        }

        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;

        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditWebServiceSenderSetting";
            }
        }
        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Senders.WebServiceSender";
            }
        }
        public string Server { get; set; }
        public string Wsdl { get; set; }
        public string ServiceName { get; set; }
        public string Action { get; set; }
        public bool UseSoap12 { get; set; }
        public bool PassAuthenticationInSoapHeader { get; set; }
        public WebServiceOperation Operation { get; set; }
        public bool ManualConfiguration { get; set; }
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
        public int TimeoutSeconds { get; set; }
        public bool UseDefaultCredentials { get; set; }

        [NonSerialized]
        private System.Text.Encoding messageEncoding;

        [JsonIgnore]
        public System.Text.Encoding MessageEncoding
        {
            get
            {
                // No encoding name is stored here. After a reload, or when nothing is assigned,
                // the encoding always falls back to Helpers.GetEncoding(true).
                return messageEncoding ?? Helpers.GetEncoding(true);
            }
            set
            {
                this.messageEncoding = value;
            }
        }

        public override string Details
        {
            get {
                string details = "Call Web Service";
                // A non-null Operation always wins over ServiceName. ServiceName is used only when
                // Operation is null, and "Call Web Service" only when both are missing. " (WCF)"
                // is appended in every case.
                if (!string.IsNullOrEmpty(ServiceName))
                {
                    details = Helpers.CamelCaseToText(ServiceName);
                    if (this.Operation != null)
                        details = Helpers.CamelCaseToText(Operation.Name);
                } else if (this.Operation != null)
                    details = Helpers.CamelCaseToText(Operation.Name);

                return details + " (WCF)";
            }
        }
        public override string ConnectionTypeName
        {
            get { return "Web Service Sender"; }
        }
        public override bool ResponseNotAvailable
        {
            get
            {
                // True exactly when WaitForResponse is false; UseResponse plays no part here.
                if (!this.WaitForResponse)
                    return true;
                else
                    return false;
            }
        }
        public override string Upgrade()
        {
            // Any setting below version 2 gets TimeoutSeconds 30, replacing the stored value,
            // before base.Upgrade runs and its result is returned.
            if (this.Version < 2)
            {
                this.TimeoutSeconds = 30;
            }
            return base.Upgrade();
        }
        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            // The template's activity references are remapped before the base remapping runs.
            MessageTemplate = DravaZo.Functions.FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);
            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
