/*
 * Settings for repeated sending: the delay between sends, and whether each step moves to the next
 * message or resends the current one. A summary text is built from these values.
 */
using System;
using System.ComponentModel;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class AutomaticSendSetting : Setting, IAutomaticSendSetting
    {
        public AutomaticSendSetting()
        {
            // MoveNext starts as true to match its DefaultValue attribute, because the attribute
            // alone does not set the value.
            MoveNext = true;
        }

        public TimeSpan Delay { get; set; }

        public override string Details
        {
            get
            {
                string result = $"every {DravaZo.Helpers.GetTimeSpanWords(this.Delay)}";
                if (this.MoveStatic && this.Delay == TimeSpan.Zero)
                {
                    result = $"Resend rapidly";
                }
                else if (this.MoveStatic)
                {
                    result = $"Resend every {DravaZo.Helpers.GetTimeSpanWords(this.Delay)}";
                }
                // MoveNext is checked last, so its text wins when both flags are set; with neither
                // flag, the text is just "every" plus the delay. A zero delay reads as "rapidly",
                // so MoveStatic with a zero delay gives "Resend rapidly".
                if (this.MoveNext && this.Delay == TimeSpan.Zero)
                {
                    result = $"Move next rapidly";
                }
                else if (this.MoveNext)
                {
                    result = $"Move next every {DravaZo.Helpers.GetTimeSpanWords(this.Delay)}";
                }
                return result;
            }
        }

        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditAutomaticSendSetting";
            }
        }

        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.AutomaticSenders.AutomaticSend";
            }
        }

        public bool MoveStatic { get; set; }

        [DefaultValue(true)]
        public bool MoveNext { get; set; }

        public bool InfinateLoop { get; set; }

        public override string ConnectionTypeName => "Auto Sender";
    }
}
