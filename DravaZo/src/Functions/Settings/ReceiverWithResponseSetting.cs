/*
 * Adds response handling to a receiver. This includes a response template filled from workflow
 * variables at run time, flags for which kind of response to return, and error and reject texts.
 * It also holds a transformer setting id and an optional activity whose response is returned.
 */
using DravaZo.Functions;
using DravaZo.Workflow.MessageTypeOptions;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public abstract class ReceiverWithResponseSetting : ReceiverSetting, IReceiverWithResponseSetting, IReceiverSetting
    {
        private Guid transformers = Guid.Empty;

        public string ResponseMessageTemplate { get; set; }

        public string ResponseMessageTemplateRuntimeValue(WorkflowInstance workflowInstance)
        {
            // Variables are substituted on each call, so the stored template is left as written.
            return workflowInstance.ProcessVariables(ResponseMessageTemplate);
        }

        public bool ReturnApplicationAccept { get; set; }
        public bool ReturnApplicationError { get; set; }
        public bool ReturnApplicationReject { get; set; }
        /// <summary>
        /// Setting.GetAllActivitiesAtRootLevel reads this flag to keep listing activities past the
        /// receiver when the receiver itself is the stop setting.
        /// </summary>
        public virtual bool ReturnCustomResponse { get; set; }
        public bool ReturnNoResponse { get; set; }
        public string ErrorMessage { get; set; }
        public string RejectMessage { get; set; }

        public Guid Transformers
        {
            get
            {
                return transformers;
            }
            set
            {
                transformers = value;
            }
        }

        public virtual bool TransformersNotAvailable { get; set; }

        public bool ReturnResponseFromActivity { get; set; }
        public string ReturnResponseFromActivityName { get; set; }
        public Guid ReturnResponseFromActivityId { get; set; }

        public ReturnResponsePriority ReponsePriority { get; set; } = ReturnResponsePriority.AfterAllProcessing;
    }
}
