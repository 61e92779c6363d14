/*
 * MLLP receiver with a response, using the MLLP connection contract. It has options to relay
 * messages under a relay name and to keep the connection open.
 */
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Functions.Settings.Transformers;
using DravaZo.Workflow;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Settings.Receivers
{
    public interface IMLLPReceiverSetting : IReceiverWithResponseSetting, IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithTransformers, IMLLPConnectionSetting
    {
        bool RelayMessage { get; set; }
        string RelayName { get; set; }
        bool KeepConnectionOpen { get; set; }
    }
}
