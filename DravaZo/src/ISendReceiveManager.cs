/*
 * Manager that runs a workflow's functions and, through IFunctionHost, owns them. It processes
 * lists of activities and runs filters, transformers and senders for a workflow instance. It also
 * sends messages, stops receiving and carries a flag for a workflow asking to stop.
 */
using System;
using System.Collections.Generic;
using DravaZo.Functions;
using DravaZo.Functions.Settings;

namespace DravaZo
{
    public interface ISendReceiveManager : IFunctionHost, IDisposable
    {
        DocumentManager DocumentManager { get; set; }
        void ProcessActivities(List<Guid> activities, WorkflowInstance workflowInstance);
        /// <summary>
        /// Activity.ProcessActivity stops the activity when this or ProcessTransformers returns
        /// false.
        /// </summary>
        bool ProcessFilters(Guid filterId, WorkflowInstance workflowInstance);
        void ProcessSender(ISenderSetting senderSetting, WorkflowInstance workflowInstance);
        bool ProcessTransformers(Guid transformerId, WorkflowInstance workflowInstance);
        void RaiseMessageReceived(Message ack);
        void SendMessage(ISenderSetting senderSetting, WorkflowInstance workflowInstance);
        void StopReceiving();
        bool StopWorkflowRequestedByWorkflow { get; set; }
    }
}
