using System;

namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Base for settings that say where an editor sending behaviour takes its messages from.
    /// </summary>
    [Serializable]
    public abstract class SourceProviderSetting : Setting, ISourceProviderSetting
    {
        public override string ConnectionTypeName => "Source Provider";
    }
}
