/*
 * Lifecycle contract for workflow functions. Prepare receives the setting, the manager and the
 * workflow instance, and AllFunctionsSucceded, RollBack, Cancel and Close are the later hooks.
 * Status takes FunctionProviderStatuses values, and ErrorMessage holds text.
 */
using DravaZo.Functions.Settings;

namespace DravaZo.Functions
{
    public interface IFunctionProvider
    {
        void Prepare(ISetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance);
        void AllFunctionsSucceded(WorkflowInstance workflowInstance);
        void RollBack(WorkflowInstance workflowInstance);
        void Cancel();
        void Close();
        FunctionProviderStatuses Status { get; set; }
        string ErrorMessage { get; set; }
    }
}
