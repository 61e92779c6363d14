/*
 * Copies a value into a path of a target message, chosen by setting id and direction, after
 * applying the action's formatting. For XML targets, a namespace manager is built from
 * ToNamespaces before the path is used. A flag chooses whether the write may change the target's
 * structure or only set a value. Highlighting also matches the target side, and ToString renders
 * the mapping as target <- source.
 */
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public class CreateMappingTransformerAction : TransformerActionWithFormatting
    {
        private MessageTypes toType;
        private string toPath;
        private bool allowMessageStructureToChange;
        private Guid toSetting;
        private MessageSourceDirection toDirection;

        public MessageTypes ToType { get => toType; set { toType = value; NotifyPropertyChanged("ToType"); } }
        public string ToPath { get => toPath; set { toPath = value; NotifyPropertyChanged("ToPath"); } }

        [DefaultValue(false)]
        public bool AllowMessageStructureToChange { get => allowMessageStructureToChange; set { allowMessageStructureToChange = value; NotifyPropertyChanged("AllowMessageStructureToChange"); } }
        public Guid ToSetting { get => toSetting; set { toSetting = value; NotifyPropertyChanged("ToSetting"); } }
        public MessageSourceDirection ToDirection { get => toDirection; set { toDirection = value; NotifyPropertyChanged("ToDirection"); } }
        public Dictionary<string,string> ToNamespaces { get; set; }

        [JsonIgnore]
        public override string TransformerName => "Create mapping between messages";

        public override string ToString()
        {
            // Reads as "ToPath (ToType name) <- FromPath (FromType name) FromSetting"; an enum
            // value with no name gives an empty part, because Enum.GetName returns null and
            // concatenating null adds nothing.
            return ToPath + " (" + Enum.GetName(typeof(MessageTypes), ToType) + ") <- " + FromPath + " (" + Enum.GetName(typeof(MessageTypes), FromType) + ") " + FromSetting.ToString();
        }

        public override void Highlight(string text, MessageSourceDirection direction, Guid setting)
        {
            if (string.IsNullOrEmpty(text))
            {
                IsHighlighted = false;
                return;
            }

            base.Highlight(text, direction, setting);
            if (IsHighlighted)
                return;

            // The target side is checked only when the base check found no match.
            IsHighlighted = HighlightTextValue(ToPath, toSetting, toDirection, text, direction, setting);
        }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            fromValue = Variable.ProcessFormat(fromValue, this);
            IMessage toMessage = workflowInstance.GetMessage(ToSetting, ToDirection);
            if (toMessage != null)
            {
                if (toMessage is XMLMessage xml)
                    xml.CreateNamespaceManager(ToNamespaces);

                // SetStructureAtPath is used only when the flag is on; otherwise SetValueAtPath is
                // called with the same path and formatted value.
                if (AllowMessageStructureToChange)
                    toMessage.SetStructureAtPath(ToPath, fromValue);
                else
                    toMessage.SetValueAtPath(ToPath, fromValue);
            }
        }
    }
}
