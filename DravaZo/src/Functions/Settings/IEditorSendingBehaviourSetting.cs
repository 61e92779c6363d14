/*
 * A sender setting that refers by Guid to its automatic send settings and its source provider
 * settings.
 */
using DravaZo.Dialogs;
using DravaZo.Functions.EditorSendingBehaviours;
using System;

namespace DravaZo.Functions.Settings
{
    public interface IEditorSendingBehaviourSetting : ISenderSetting
    {
        Guid AutomaticSendSettings { get; set; }
        Guid SourceProviderSettings { get; set; }


    }
}
