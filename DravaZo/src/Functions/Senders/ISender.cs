/*
 * Function provider that sends for a workflow instance; CustomActivityContainer is one
 * implementer.
 */
namespace DravaZo.Functions.Senders
{
    public interface ISender : IFunctionProvider
    {
        void Send(WorkflowInstance workflowInstance);
    }
}
