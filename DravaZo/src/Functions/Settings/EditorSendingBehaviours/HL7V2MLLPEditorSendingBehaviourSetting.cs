/*
 * Holds the saved configuration for an editor sending behaviour that sends HL7 v2 messages over
 * MLLP. It stores host, port, framing characters, timeout, encoding and three LoadApplication
 * flags. The constructor seeds localhost port 22222, a 5-second timeout, HL7V2 as message type and
 * all three flags on. GetChildSettingInstances adds to the base children the automatic-send filter
 * and the source-provider transformer that this setting points to by Guid. It prefers copies
 * currently being edited over stored ones. Only the Encoding name is kept when saved;
 * MessageEncoding resolves an Encoding object from it on each read.
 */
using DravaZo.Dialogs;
using DravaZo.Functions;
using DravaZo.Functions.EditorSendingBehaviours;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Text;

namespace DravaZo.Functions.Settings.EditorSendingBehaviours
{
    [Serializable]
    public class HL7V2MLLPEditorSendingBehaviourSetting : EditorSendingBehaviourSetting, IEditorSendingBehaviourSetting, IMLLPConnectionSetting, IHL7V2EditorSendingBehaviourSetting, IMLLPSenderSetting, ISenderWithResponseSetting
    {
        public HL7V2MLLPEditorSendingBehaviourSetting() : base()
        {
            // The three LoadApplication flags start true, matching their DefaultValue(true)
            // attributes.
            this.LoadApplicationAccept = true;
            this.LoadApplicationError = true;
            this.LoadApplicationReject = true;
            Server = "127.0.0.1";
            Port = 22222;
            TimeoutSeconds = 5;
            MessageType = MessageTypes.HL7V2;
        }
        public override string Name { get; set; }
        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditHL7V2MLLPEditorSendingBehaviourSetting";
            }
        }
        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.EditorSendingBehaviours.HL7V2MLLPEditorSendingBehaviour";
            }
        }
        public string Server { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// The defaults are MLLP's start-block character 0x0B and its end sequence 0x1C followed by
        /// 0x0D. The setters store whatever array reference they are given.
        /// </summary>
        private char[] frameStart = new char[] { (char)0x0B };
        private char[] frameEnd = new char[] { (char)0x1C, (char)0x0D };
        public char[] FrameStart
        {
            get
            {
                return frameStart;
            }
            set
            {
                frameStart = value;
            }
        }
        public char[] FrameEnd
        {
            get
            {
                return frameEnd;
            }
            set
            {
                frameEnd = value;
            }
        }
        [DefaultSettingValue("5")]
        public int TimeoutSeconds { get; set; }

        public string Encoding { get; set; }
        [NonSerialized]
        private Encoding messageEncoding;

        /// <summary>
        /// The assigned encoding, else the one named in Encoding, else Helpers.GetEncoding(true).
        /// </summary>
        [JsonIgnore]
        public Encoding MessageEncoding
        {
            // Nothing is cached: without an assigned encoding, every read resolves again from
            // Encoding. System.Text.Encoding.GetEncoding throws for a name it does not recognise.
            // The assigned object is kept out of binary and JSON serialization, so after a reload
            // only the Encoding name survives.
            get
            {
                return messageEncoding ?? (string.IsNullOrEmpty(Encoding) ? Helpers.GetEncoding(true) : System.Text.Encoding.GetEncoding(Encoding));
            }
            set
            {
                this.messageEncoding = value;
            }
        }
        public override string Details
        {
            get
            {
                return (this.Server == "127.0.0.1" ? "Localhost : " + Port.ToString() : Server);
            }
        }
        public override string ConnectionTypeName
        {
            get { return "MLLP"; }
        }

        [DefaultValue(true)]
        public bool LoadApplicationAccept { get; set; }

        [DefaultValue(true)]
        public bool LoadApplicationError { get; set; }

        [DefaultValue(true)]
        public bool LoadApplicationReject { get; set; }

        public ReturnResponsePriority ReponsePriority { get; set; }


        [DefaultValue(true)]
        public bool WorkflowResponseEqualsThisResponse { get; set; } = true;

        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;


        [DefaultValue(false)]
        public bool KeepConnectionOpen
        {
            get;
            set;
        }

        /// <summary>
        /// The result is the base children, then the filter found by AutomaticSendSettings, then
        /// the transformer found by SourceProviderSettings. Each helper adds zero or one entry.
        /// </summary>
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
            // An entry in settingsBeingEdited wins over the stored setting, so unsaved edits show
            // up here. A null dictionary or a missing key falls back to
            // FunctionHelpers.GetFilterSettingById, and a null result adds nothing.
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
            // Same lookup order as the automatic sender, but the fallback resolves a transformer
            // setting by SourceProviderSettings.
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


        /// <summary>
        /// Both flags are fixed to false here; they are virtual, so a derived class can change
        /// them.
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

        public string ResponseMessageTemplate
        {
            get;
            set;
        }

        public bool UseResponse { get; set; }
    }
}
