/*
 * Declares the settings for sending a message from the editor over MLLP. It joins the sender,
 * response, filter, transformer and MLLP connection contracts, and adds three independent boolean
 * options.
 */
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Settings.EditorSendingBehaviours
{
    public interface IHL7V2EditorSendingBehaviourSetting : IMLLPSenderSetting, IEditorSendingBehaviourSetting, ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting, IMLLPConnectionSetting
    {
        bool LoadApplicationAccept { get; set; }
        bool LoadApplicationError { get; set; }
        bool LoadApplicationReject { get; set; }
    }
}
