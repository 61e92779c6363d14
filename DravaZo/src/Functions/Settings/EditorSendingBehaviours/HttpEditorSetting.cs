/*
 * Holds the saved configuration for an editor sending behaviour that calls an HTTP endpoint. It
 * stores the URL, method, content type, credentials, client certificate, proxy, timeout, headers
 * and response options. The constructor seeds POST with text/plain, HL7V2 messages, a 30-second
 * timeout, the default proxy and LoadResult on. Server may contain workflow variables, which
 * ServerRuntimeValue expands for each workflow instance. Upgrade forces the 30-second timeout onto
 * settings stored before version 2. Child settings are gathered as base children, then the
 * referenced filter and transformer.
 */
using DravaZo.Dialogs;
using DravaZo.Functions;
using DravaZo.Functions.EditorSendingBehaviours;
using DravaZo.Functions.Settings.Senders;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace DravaZo.Functions.Settings.EditorSendingBehaviours
{
    [Serializable]
    public class HttpEditorSetting : EditorSendingBehaviourSetting, IEditorSendingBehaviourSetting, IHttpEditorSetting, IHttpSenderSetting, ISenderWithResponseSetting
    {
        public HttpEditorSetting() : base()
        {
            this.LoadResult = true;
            ContentType = "text/plain";
            Method = HttpMethods.POST;
            MessageType = MessageTypes.HL7V2;
            TimeoutSeconds = 30;
            UseProxy = ProxySettings.UseDefaultProxy;
        }

        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;

        /// <summary>
        /// Fixed to false in this class, as is DifferentResponseMessageType; both are virtual, so a
        /// derived class can override them.
        /// </summary>
        public virtual bool ResponseNotAvailable
        {
            get
            {
                return false;
            }
        }
        public virtual bool DifferentResponseMessageType
        {
            get
            {
                return false;
            }
        }
        public MessageTypes ResponseMessageType
        {
            get;
        }
        public override string Name { get; set; }
        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditorSendingBehaviors.EditHttpEditorSetting";
            }
        }
        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.EditorSendingBehaviours.HttpEditor";
            }
        }
        

        public string Encoding { get; set; }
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
                // Resolved again on every read when no encoding is assigned; an unknown name makes
                // System.Text.Encoding.GetEncoding throw. Only the Encoding name, not the assigned
                // object, survives serialization.
                return messageEncoding ?? (string.IsNullOrEmpty(Encoding) ? Helpers.GetEncoding(true) : System.Text.Encoding.GetEncoding(Encoding));
            }
            set
            {
                this.messageEncoding = value;
            }
        }


        [DefaultValue(true)]
        public bool LoadResult { get; set; }

        public ReturnResponsePriority ReponsePriority { get; set; }

        public string ResponseMessageTemplate
        {
            get;
            set;
        }

        public override List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> childSettings = base.GetChildSettingInstances(settingsBeingEdited);
            childSettings.AddRange(GetAutomaticSenderInstances(settingsBeingEdited));
            childSettings.AddRange(GetSourceProviderInstances(settingsBeingEdited));
            return childSettings;
        }

        public List<ISetting> GetAutomaticSenderInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> instances = new List<ISetting>();
            // An edited copy in settingsBeingEdited wins. Otherwise the stored filter is looked up
            // by AutomaticSendSettings, and a null result adds nothing.
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(this.AutomaticSendSettings))
            {
                instances.Add(settingsBeingEdited[this.AutomaticSendSettings]);
            }
            else
            {
                ISetting setting = FunctionHelpers.GetFilterSettingById(this.AutomaticSendSettings);
                if (setting != null)
                    instances.Add(setting);
            }
            return instances;
        }
        public List<ISetting> GetSourceProviderInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> instances = new List<ISetting>();
            // Same order for the transformer: the edited copy first, then
            // FunctionHelpers.GetTransformerSettingById; the list holds zero or one entry.
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(this.SourceProviderSettings))
            {
                instances.Add(settingsBeingEdited[this.SourceProviderSettings]);
            }
            else
            {
                ISetting setting = FunctionHelpers.GetTransformerSettingById(this.SourceProviderSettings);
                if (setting != null)
                    instances.Add(setting);
            }
            return instances;
        }
        public string ServerRuntimeValue(WorkflowInstance workflowInstance)
        {
            // Expands variables in Server against the given workflow instance each time it is
            // called. Server itself is not changed, so the same setting can give a different URL
            // for each instance.
            return workflowInstance.ProcessVariables(Server);
        }
        public string Server { get; set; }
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
        public int TimeoutSeconds { get; set; }
        public bool UseDefaultCredentials { get; set; }
        /// <summary>
        /// The constructor does not initialise Headers, so it stays null until assigned.
        /// </summary>
        public List<DatabaseSettingParameter> Headers { get; set; }

        public override string Details
        {
            get
            {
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

        public override string Upgrade()
        {

            // Any setting below version 2 gets TimeoutSeconds 30, replacing the stored value. For
            // example, a version 1 setting with 0 becomes 30. This runs before base.Upgrade, whose
            // result is returned unchanged.
            if (this.Version < 2)
            {
                this.TimeoutSeconds = 30;
            }
            return base.Upgrade();
        }
    }
}
