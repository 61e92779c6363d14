/*
 * Declares the settings for sending from the editor over HTTP. It joins the HTTP sender and
 * response contracts and adds one LoadResult flag.
 */
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Settings.EditorSendingBehaviours
{
    public interface IHttpEditorSetting : IEditorSendingBehaviourSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting, IHttpSenderSetting, ISenderWithResponseSetting
    {
        bool LoadResult { get; set; }
    }
}
