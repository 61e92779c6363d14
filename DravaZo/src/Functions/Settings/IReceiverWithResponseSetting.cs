/*
 * Extends a receiver with choices for what it answers. The choices are standard accept, error or
 * reject replies with their texts, a custom template, no reply, or a reply taken from an activity.
 * A priority says when the reply goes out.
 */
using DravaZo.GlobalVariables;
using DravaZo.Workflow;
using System;
using DravaZo.Functions.Settings;
using DravaZo.Functions.SourceProviders;
using DravaZo.Functions.Transformers;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace DravaZo.Functions.Settings
{
    public interface IReceiverWithResponseSetting : IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithTransformers
    {
        bool ReturnApplicationAccept { get; set; }
        bool ReturnApplicationError { get; set; }
        string ErrorMessage { get; set; }
        bool ReturnApplicationReject { get; set; }
        string RejectMessage { get; set; }

        bool ReturnCustomResponse { get; set; }
        bool ReturnNoResponse { get; set; }

        string ResponseMessageTemplate { get; set; }
        /// <summary>
        /// Returns the response template's value for one workflow instance, as opposed to the
        /// stored ResponseMessageTemplate text.
        /// </summary>
        string ResponseMessageTemplateRuntimeValue(WorkflowInstance workflowInstance);
        ReturnResponsePriority ReponsePriority { get; set; }

        bool ReturnResponseFromActivity { get; set; }
        string ReturnResponseFromActivityName { get; set; }
        /// <summary>
        /// The source activity is given both by name and by Guid, and nothing in this contract
        /// keeps the two in step.
        /// </summary>
        Guid ReturnResponseFromActivityId { get; set; }
    }

    /// <summary>
    /// Three points at which a reply may be sent, listed earliest first. The members take the
    /// implicit values 0, 1 and 2, so UponArrival is the value of an unset field.
    /// </summary>
    public enum ReturnResponsePriority
    {
        UponArrival,
        AfterValidation,
        AfterAllProcessing
    }
}
