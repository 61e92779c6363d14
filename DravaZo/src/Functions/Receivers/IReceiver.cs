/*
 * A receiver provider: GetNext fetches for a workflow instance, MessageReceived reports arrivals,
 * and Finished and Pending are settable flags.
 */
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Receivers
{
    public interface IReceiver : IFunctionProvider
    {
        void GetNext(WorkflowInstance workflowInstance);

        event MessageReceivedEventHandler MessageReceived;

        bool Finished { get; set; }

        bool Pending { get; set; }
    }
}
