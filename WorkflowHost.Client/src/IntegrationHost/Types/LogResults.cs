using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>
    /// One page of a workflow's message log as the host returns it. ServerCount is the number of
    /// matching items on the host; Counter echoes the request number the caller sent.
    /// </summary>
    public class LogResults
    {
        public IEnumerable<LogItem> LogItems { get; set; }

        public int ServerCount { get; set; }

        public int Counter { get; set; }

        /// <summary>
        /// False when the host recorded the variables once per message rather than per activity.
        /// </summary>
        public bool RecordVariablesPerActivity { get; set; }
    }
}
