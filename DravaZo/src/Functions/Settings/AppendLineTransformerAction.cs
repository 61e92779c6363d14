/*
 * Appends the incoming value to a message chosen by setting id and direction. HL7 messages get it
 * as a new segment and plain text messages get it as a new line. Any other kind of message is left
 * unchanged, and a missing target message is skipped without error.
 */
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public class AppendLineTransformerAction : TransformerAction
    {
        private Guid toSetting;
        private MessageSourceDirection toDirection;

        public override string ToString()
        {
            return "Append Line";
        }

        public Guid ToSetting { get => toSetting; set { toSetting = value; NotifyPropertyChanged("ToSetting"); } }
        public MessageSourceDirection ToDirection { get => toDirection; set { toDirection = value; NotifyPropertyChanged("ToDirection"); } }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            // The target is looked up by the pair ToSetting and ToDirection; a null result means
            // this instance has no such message, so nothing is written.
            IMessage toMessage = workflowInstance.GetMessage(ToSetting, ToDirection);
            if (toMessage != null)
            {
                if (toMessage is IHL7Message)
                {
                    ((IHL7Message)toMessage).AddSegment(fromValue);
                }
                else if (toMessage is TextMessage)
                {
                    ((TextMessage)toMessage).AppendLine(fromValue);
                }
            }
        }

        [JsonIgnore]
        public override string TransformerName => "Append Line";

        public override void Prepare(WorkflowInstance workflowInstance)
        {
            
        }
    }
}
