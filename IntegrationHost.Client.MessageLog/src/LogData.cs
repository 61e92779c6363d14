/*
 * Holds one piece of log text with its data type and variables; its start date and activity name
 * are strings that only code in this assembly can set.
 */
using IntegrationHost.Types;
using System.Collections.Generic;

namespace IntegrationHost.Client.MessageLog
{
    public class LogData
    {
        public string Text { get; set; }
        public LogItemDataType DataType { get; set; }
        public List<Variable> Variables { get; set; }
        public string StartDate { get; internal set; }
        public string ActivityName { get; internal set; }
    }
}
