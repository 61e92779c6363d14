/*
 * Holds plain-text message settings: a header flag and header text, a division type and a
 * delimiter. HeaderRuntimeValue passes the header text through the given workflow instance's
 * ProcessVariables each time it is called.
 */
using System;
using System.ComponentModel;

namespace DravaZo.Workflow.MessageTypeOptions
{
    [Serializable]
    public class TextMessageTypeOption : ITextMessageTypeOptions
    {
        public bool HasHeader { get; set; }
        public string Header { get; set; }
        public string HeaderRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(Header);
        }
        [DefaultValue(true)]
        public TextMessageDivisionType MessageDivisionType { get; set; }
        public string Delimiter { get; set; }
    }
}
