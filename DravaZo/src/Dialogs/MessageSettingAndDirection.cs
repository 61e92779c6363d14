/*
 * Pairs a setting with a message direction so bindable activities can be listed, and ToString
 * gives each pair its display text.
 */
using DravaZo.Functions.Settings;
using System;
using System.Xml.Serialization;
using System.ComponentModel.Design.Serialization;

namespace DravaZo.Dialogs
{
    public class MessageSettingAndDirection
    {
        /// <summary>
        /// Returns Guid.Empty when no setting is attached, so callers get a Guid without checking
        /// for null.
        /// </summary>
        public Guid SettingId
        {
            get
            {
                if (Setting != null)
                {
                    return Setting.Id;
                }

                return Guid.Empty;
            }
        }

        public ISetting Setting { get; set; }

        public Functions.Settings.MessageSourceDirection MessageSourceDirection { get; set; }

        public override string ToString()
        {
            if (Setting == null)
            { return "Setting not set"; }
            else if (Setting is ISenderSetting)
            {
                if (MessageSourceDirection == MessageSourceDirection.inbound)
                {
                    return Setting.Name + " Response";
                }
                else
                {
                    return Setting.Name + " Sent";
                }

            }
            return Setting.Name;
        }
    }
}
