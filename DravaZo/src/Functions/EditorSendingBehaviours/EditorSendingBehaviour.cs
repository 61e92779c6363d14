/*
 * Abstract base for editor sending behaviours. Subclasses supply FunctionSend and
 * FunctionAutomaticSend, and the public Send and AutomaticSend wrap them in the same bookkeeping.
 * After a successful call the status becomes Processing, and the provider is recorded for the
 * current message unless the call runs on the QueueThreadWorker thread. Any exception goes to
 * Errored instead.
 */
using System;
using DravaZo.Functions.SourceProviders;

namespace DravaZo.Functions.EditorSendingBehaviours
{
    public abstract class EditorSendingBehaviour : FunctionProvider, IEditorSendingBehaviour
    {
        #region ISender
        public ISourceProvider AutomaticSend(WorkflowInstance workflowInstance)
        {
            try
            {
                var result = FunctionAutomaticSend(workflowInstance);
                Status = FunctionProviderStatuses.Processing;
                if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker") Manager.FunctionsProcessedForCurrentMessage.Add(this);
                return result;
            }
            catch (Exception ex)
            {
                Errored(workflowInstance, "Error sending." + ex.Message, ex);
            }
            // This line is reached only after an exception, so a null result means the automatic
            // send failed.
            return null;
        }

        public void Send(WorkflowInstance workflowInstance)
        {
            try
            {
                FunctionSend(workflowInstance);               
                Status = FunctionProviderStatuses.Processing;
                if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker") Manager.FunctionsProcessedForCurrentMessage.Add(this);
            }
            catch (Exception ex)
            {
                Errored(workflowInstance, "Error sending." + ex.Message, ex);
            }
        }

        protected abstract void FunctionSend(WorkflowInstance workflowInstance);
        #endregion

        protected abstract ISourceProvider FunctionAutomaticSend(WorkflowInstance workflowInstance);
    }
}
