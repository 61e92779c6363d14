/*
 * Transformer provider whose Transform works on a workflow instance and returns a bool.
 */
using DravaZo.Functions.Settings.Transformers;
using DravaZo.Functions.Transformers;
using DravaZo.GlobalVariables;
using DravaZo.MessageFilters;
using DravaZo.Workflow;

namespace DravaZo.Functions.Transformers
{
    public interface ITransformer : IFunctionProvider
    {
        bool Transform(WorkflowInstance workflowInstance);
    }    
}
