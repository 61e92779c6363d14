/*
 * Base for sender settings. It holds a message template whose workflow variables are filled in at
 * run time, its message type and options, and whether the user may edit the template.
 */
using DravaZo.Functions;
using DravaZo.Workflow.MessageTypeOptions;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public abstract class SenderSetting : ActivitySetting, ISenderSetting
    {
        public override string ConnectionTypeName => "Sender";
        public string MessageTemplate { get; set; }
        public string MessageTemplateRuntimeValue(WorkflowInstance workflowInstance) => workflowInstance.ProcessVariables(MessageTemplate);

        /// <summary>
        /// The initializer and the DefaultValue attribute agree on true.
        /// </summary>
        [DefaultValue(true)]
        public bool UserCanEditTemplate { get; set; } = true;
        public MessageTypes MessageType { get; set; }
        public IMessageTypeOptions MessageTypeOptions { get; set; }
        public virtual bool InboundMessageNotAvailable { get; set; }
    }
}
