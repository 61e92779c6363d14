/*
 * Base for receivers: GetNext runs the subclass's FunctionGetNext, sets the status to Processing
 * on success and passes any exception to Errored.
 */
using System;

namespace DravaZo.Functions.Receivers;

public abstract class Receiver : FunctionProvider, IReceiver
{
    public bool Finished { get; set; } = false;
    public bool Pending { get; set; } = false;

    public void GetNext(WorkflowInstance workflowInstance)
    {
        try
        {
            this.FunctionGetNext(workflowInstance);
            Status = FunctionProviderStatuses.Processing;
        }
        catch (Exception ex)
        {
            Errored(workflowInstance, ex);
        }
        finally
        {
            // Calls made on the thread named QueueThreadWorker are not added to the manager's list
            // of functions processed for the current message.
            if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker")
            {
                Manager.FunctionsProcessedForCurrentMessage.Add(this);
            }
        }
    }
    protected abstract void FunctionGetNext(WorkflowInstance workflowInstance);
    public abstract event MessageReceivedEventHandler MessageReceived;
}
