/*
 * Holds CSV message settings. The header text is resolved per workflow instance through that
 * instance's ProcessVariables when HeaderRuntimeValue is called.
 */
using System;

namespace DravaZo.Workflow.MessageTypeOptions
{
    [Serializable]
    public class CSVMessageTypeOption : ICsvMessageTypeOptions
    {
        public bool HasHeader { get; set; }
        public string Header { get; set; }
        public string Delimiter { get; set; }

        public string HeaderRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(Header);
        }
    }
}
