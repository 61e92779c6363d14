/*
 * Base class for functions that supply messages to a workflow. Subclasses write the first and next
 * steps. The public GetFirst and GetNext wrappers run those steps and report any exception through
 * Errored instead of throwing. Unless running on the thread named QueueThreadWorker, they also add
 * the provider to the manager's list of functions processed for the current message.
 */
using System;
namespace DravaZo.Functions.SourceProviders
{
    public abstract class SourceProvider : FunctionProvider, ISourceProvider
    {
        /// <summary>
        /// Subclasses set this when no more messages remain.
        /// </summary>
        public bool Finished { get; set; }
        public bool Pending { get; set; }
        protected abstract void FunctionGetNext(WorkflowInstance workflowInstance);
        protected abstract void FunctionGetFirst(WorkflowInstance workflowInstance);
        public void GetNext(WorkflowInstance workflowInstance)
        {
            try
            {
                FunctionGetNext(workflowInstance);
                // Status becomes Processing only after FunctionGetNext returns without error;
                // GetFirst leaves the status as it was.
                Status = FunctionProviderStatuses.Processing;
                if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }
            }
            catch (Exception ex)
            {
                // The exception's message is added after the fixed text with no space between
                // them.
                Errored(workflowInstance, "Error getting next." + ex.Message, ex: ex);
            }
        }
        public void GetFirst(WorkflowInstance workflowInstance)
        {
            try
            {
                FunctionGetFirst(workflowInstance);
                if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }
            }
            catch (Exception ex)
            {
                Errored(workflowInstance, "Error getting first.", ex: ex);
            }
        }
    }
}
