using System;

namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Sender that also expects a reply message.
    /// </summary>
    [Serializable()]
    public abstract class SenderWithResponseSetting : SenderSetting, ISenderWithResponseSetting
    {
        public string ResponseMessageTemplate { get; set; }
        public virtual bool ResponseNotAvailable { get; set; }

        /// <summary>
        /// False unless a sender's reply has a type of its own.
        /// </summary>
        public virtual bool DifferentResponseMessageType
        {
            get
            {
                return false;
            }
        }

        public MessageTypes ResponseMessageType { get; set; }
    }
}
