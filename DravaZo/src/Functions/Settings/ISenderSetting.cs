/*
 * Base sender contract: an activity with filters, transformers and a message template. The
 * template can be read as stored text or as its value for one workflow instance.
 */
using DravaZo.Functions.SourceProviders;
using DravaZo.Functions.Transformers;
using DravaZo.Workflow;

namespace DravaZo.Functions.Settings
{
    public interface ISenderSetting : IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        string MessageTemplate { get; set; }
        string MessageTemplateRuntimeValue(WorkflowInstance workflowInstance);
        bool InboundMessageNotAvailable { get; }
        bool UserCanEditTemplate { get; }
    }
}
