using System;

namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Base for user-defined message types.
    /// </summary>
    [Serializable]
    public abstract class MessageTypeSetting : Setting, IMessageTypeSetting
    {
        public override string ConnectionTypeName => "Message Type";
    }
}
