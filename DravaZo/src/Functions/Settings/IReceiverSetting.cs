/*
 * Base contract for a receiver: a named, disableable, filterable setting with a message type, a
 * list of activity ids and workflow pattern details. It adds two options for the incoming message.
 */
using DravaZo.GlobalVariables;
using DravaZo.Workflow;
using DravaZo.Functions.Settings;
using DravaZo.Functions.SourceProviders;
using DravaZo.Functions.Transformers;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace DravaZo.Functions.Settings
{
    public interface IReceiverSetting : ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern
    {
        bool AddIncomingMessageToCurrentTab { get; set; }
        string ReceivedMessageTemplate { get; set; }
    }
}
