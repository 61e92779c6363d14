/*
 * Text message options: header presence, the header text and its per-instance value, a delimiter,
 * and how text is divided into messages.
 */
using DravaZo.Workflow;
using DravaZo.Workflow.MessageTypeOptions;


namespace DravaZo.Workflow.MessageTypeOptions
{
    public interface ITextMessageTypeOptions : IMessageTypeOptions
    {
        bool HasHeader { get; set; }
        string Header { get; set; }
        string HeaderRuntimeValue(WorkflowInstance workflowInstance);
        TextMessageDivisionType MessageDivisionType { get; set; }
        string Delimiter { get; set; }
    }

    /// <summary>
    /// Division modes with implicit values 0 to 2, so LinePerMessage is the unset default.
    /// </summary>
    public enum TextMessageDivisionType
    {
        LinePerMessage, DocumentPerMessage, SplitByCharacters
    }
}
