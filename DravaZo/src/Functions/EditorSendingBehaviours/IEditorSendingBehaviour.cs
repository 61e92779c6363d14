/*
 * Joins the function provider and sender contracts, adding AutomaticSend, which returns an
 * ISourceProvider for a workflow instance.
 */
using DravaZo.Functions.Senders;
using DravaZo.Functions.Settings;
using DravaZo.Functions.SourceProviders;


namespace DravaZo.Functions.EditorSendingBehaviours
{
    public interface IEditorSendingBehaviour : IFunctionProvider, ISender
    {
        ISourceProvider AutomaticSend(WorkflowInstance workflowInstance);
    }
}
