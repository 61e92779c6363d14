/*
 * Activity settings extended with a message type and a template for received messages.
 */
using System;

namespace DravaZo.Functions.Settings
{

    [Serializable]
    public class ActivityWithInboundMessagesSetting : ActivitySetting
    {
    
        public MessageTypes MessageType { get; set; }

        public string ReceivedMessageTemplate { get; set; }


    }
}
