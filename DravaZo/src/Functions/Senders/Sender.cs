using DravaZo.Functions.Activities;
using DravaZo.MessageLog;
using System;

namespace DravaZo.Functions.Senders
{
    /// <summary>
    /// Summary description for Sender Activity. Inherited by HttpSender, MLLPSender and FileWriterSender.
    /// </summary>
    public abstract class Sender : Activity, ISender, IFunctionProvider
    {
        /// <summary>
        /// Constructor
        /// </summary>
        protected Sender()
        {
        }
        /// <summary>
        /// Implement your sending instructions here.
        /// </summary>
        /// <param name="workflowInstance"></param>
        protected abstract void FunctionSend(WorkflowInstance workflowInstance);
        /// <summary>
        /// Interface for sending a message. Important that this is a blocking method as the workflow waits for each Sender to return before sending.
        /// </summary>
        /// <param name="workflowInstance"></param>
        public void Send(WorkflowInstance workflowInstance)
        {
            try
            {
                // Status and tracking are updated only after FunctionSend returns without
                // throwing.
                this.FunctionSend(workflowInstance);
                Status = FunctionProviderStatuses.Processing;
                // Sends on the queue worker thread are not added to the per-message processed
                // list.
                if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker" )
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping a sender becomes an error with the "Error sending."
                // prefix, so Send itself never throws.
                this.Errored(workflowInstance, "Error sending." + ex.Message, ex);
            }
        }


    }


}
