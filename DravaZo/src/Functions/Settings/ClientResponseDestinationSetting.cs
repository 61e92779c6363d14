/*
 * Abstract base for response destination settings that fixes their connection type name.
 */
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public abstract class ClientResponseDestinationSetting : Setting, IClientResponseDestinationSetting
    {
        public override string ConnectionTypeName => "Response Destination";
    }
}
