/*
 * CSV message options: whether there is a header, the header text and its value for one workflow
 * instance, and a delimiter.
 */
using DravaZo.Workflow;
using DravaZo.Workflow.MessageTypeOptions;


namespace DravaZo.Workflow.MessageTypeOptions
{
    public interface ICsvMessageTypeOptions : IMessageTypeOptions
    {
        bool HasHeader { get; set; }
        string Header { get; set; }
        string Delimiter { get; set; }
        string HeaderRuntimeValue(WorkflowInstance workflowInstance);
    }
}
