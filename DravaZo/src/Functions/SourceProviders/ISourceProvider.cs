/*
 * Source provider that fetches items into a workflow instance through GetFirst and GetNext, with
 * settable Finished and Pending flags.
 */
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Workflow;
using DravaZo.Functions;

namespace DravaZo.Functions.SourceProviders
{
    public interface ISourceProvider : IFunctionProvider
    {
        void GetNext(WorkflowInstance workflowInstance);
        void GetFirst(WorkflowInstance workflowInstance);

        bool Finished { get; set; }
        bool Pending { get; set; }
    }
}
