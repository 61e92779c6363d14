/*
 * Contract for a setting editor dialog: it holds a setting, links to an IActivityHost, validates
 * and reports the result, can be disabled, and highlights a path for a message type. Dialogs can
 * also carry alternatives and have their setting id forced. ISettingDialogContainsTransformers
 * adds a transformers Guid.
 */
using System;
using System.Collections.Generic;
using DravaZo.Functions.Settings;

namespace DravaZo
{
    /// <summary>
    /// The handler receives the Guid of the dialog's setting.
    /// </summary>
    public delegate void DialogValidatedEventHandler(object sender, Guid id);

    public interface ISettingDialog
    {
        event DialogValidatedEventHandler DialogValidated;
        void SetConnectionSetting(ISetting connection);
        ISetting GetConnectionSetting();
        Dialogs.IActivityHost ActivityHost { get; set; }
        string SettingTypeDisplayName { get; }
        bool HasBeenLoaded { get; set; }
        Guid SettingId { get; }
        List<ISettingDialog> AlternativeSettingDialogList { get; set; }
        void ForceSettingID(Guid settingId);
        bool Disabled { get; }
        void SetDisabled(bool disabled);
        bool IsValid { get; set; }
        string ValidationMessage { get; set; }
        void Validate();
        void HighlightPath(string path, Functions.MessageTypes messageType);
    }

    /// <summary>
    /// Adds a transformers Guid, matching activity settings, where Guid.Empty means no transformers
    /// in Activity.ProcessActivity.
    /// </summary>
    public interface ISettingDialogContainsTransformers : ISettingDialog
    {
        Guid Transformers { get; set; }
    }
}
