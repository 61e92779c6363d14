/*
 * Sender that also gets a reply. It adds a response template and read-only facts about whether a
 * response exists and whether its type differs from the sent message's type.
 */
using DravaZo.Functions.SourceProviders;
using DravaZo.Functions.Transformers;
using DravaZo.Workflow;

namespace DravaZo.Functions.Settings
{
    public interface ISenderWithResponseSetting : ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        string ResponseMessageTemplate { get; set; }
        bool ResponseNotAvailable { get; }
        bool DifferentResponseMessageType { get; }
        DravaZo.Functions.MessageTypes ResponseMessageType { get; }
    }
}
