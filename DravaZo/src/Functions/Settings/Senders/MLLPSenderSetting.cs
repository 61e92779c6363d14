/*
 * Holds the configuration for a sender with response that sends messages over MLLP-framed TCP. It
 * stores host, port, framing characters, timeout, encoding and a KeepConnectionOpen flag. The
 * defaults are localhost port 22222, a 5-second timeout and KeepConnectionOpen off.
 * ResponseNotAvailable is derived from UseResponse and WaitForResponse. SwapActivityIds remaps the
 * message template before the base remapping.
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
    [Serializable]
    public class MLLPSenderSetting : SenderWithResponseSetting, ISenderWithResponseSetting, ISenderSetting, IFunctionWithMessageSetting, IMLLPConnectionSetting, IMLLPSenderSetting
    {
        public MLLPSenderSetting() : base()
        {
            Server = "127.0.0.1";
            Port = 22222;
            TimeoutSeconds = 5;
            KeepConnectionOpen = false;
        }

        /// <summary>
        /// The defaults are MLLP's start-block character 0x0B and its end sequence 0x1C followed by
        /// 0x0D. The FrameStart and FrameEnd setters store the given array reference.
        /// </summary>
        private char[] frameStart = new char[] { (char)0x0B };
        private char[] frameEnd = new char[] { (char)0x1C, (char)0x0D };
        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;
        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditMLLPSenderSetting";
            }
        }
        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Senders.MLLPSender";
            }
        }
        public string Server { get; set; }
        public int Port { get; set; }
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

        [JsonIgnore]
        public Encoding MessageEncoding
        {
            get
            {
                // Only the Encoding name is saved. Without an assigned object the encoding is
                // resolved again on each read, and an unknown name makes
                // System.Text.Encoding.GetEncoding throw.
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
                return "Send TCP " + (this.Server != "127.0.0.1" ? Server : "Localhost : " + Port.ToString());
            }
        }
        public override string ConnectionTypeName
        {
            get { return "TCP Sender"; }
        }
        public ReturnResponsePriority ReponsePriority { get; set; }
        public bool UseResponse { get; set; }
        public override bool ResponseNotAvailable
        {
            get
            {
                // True only when both UseResponse and WaitForResponse are false; each other
                // combination yields false.
                if (!UseResponse && !WaitForResponse)
                    return true;
                if (UseResponse && WaitForResponse)
                    return false;
                else
                    return false;
            }
        }

        [DefaultValue(false)]
        public bool KeepConnectionOpen
        {
            get;
            set;
        }
        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            // The template's activity references are remapped before the base remapping runs.
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);

            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
