/*
 * A function provider that judges a workflow instance's message through FilterMessage, returning a
 * bool.
 */
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Filters
{
    public interface IFilter : IFunctionProvider
    {
        bool FilterMessage(WorkflowInstance workflowInstance);
    }
}
