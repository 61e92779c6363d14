namespace DravaZo.Functions.Senders
{
    /// <summary>
    /// Message type choices of the senders' settings beyond the MessageTypes values.
    /// </summary>
    public static class SettingsEnums
    {
        public static class WorkingMessageTypes
        {
            /// <summary>
            /// The response takes the type of the message sent; no MessageTypes value is chosen.
            /// </summary>
            public const MessageTypes SameAsSendingMessageType = MessageTypes.Unknown;
        }
    }
}
