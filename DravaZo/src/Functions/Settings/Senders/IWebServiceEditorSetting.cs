/*
 * Web service sender used from the editor. It joins the web service sender and editor sending
 * behaviour contracts and adds one LoadResult flag.
 */
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Functions.Settings.Transformers;
using DravaZo.Functions.Settings.EditorSendingBehaviours;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Settings.Senders
{
    public interface IWebServiceEditorSetting : IEditorSendingBehaviourSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting, IWebServiceSenderSetting, ISenderWithResponseSetting
    {
        bool LoadResult { get; set; }
    }
}
