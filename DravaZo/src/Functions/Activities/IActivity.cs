/*
 * A function provider that runs itself as one workflow step through ProcessActivity.
 */
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Activities
{
    public interface IActivity : IFunctionProvider
    {
        void ProcessActivity(WorkflowInstance workflowInstance);
    }
}
