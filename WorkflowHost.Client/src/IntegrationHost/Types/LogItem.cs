using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>
    /// One logged message run as the host sends it: its source, response and error, the
    /// variables, and the activities it ran keyed by activity id.
    /// </summary>
    public class LogItem
    {
        public string SourceMessage { get; set; }

        public string ResponseMessage { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// The activity's name; the host sends it for activities only.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The start time as the host formats it for display.
        /// </summary>
        public string StartDateString { get; set; }

        public List<Variable> Variables { get; set; }

        public Dictionary<Guid, ActivityLogItem> Activities { get; set; } = new Dictionary<Guid, ActivityLogItem>();

        public int Instance { get; set; }

        /// <summary>
        /// Set by the viewer on the stand-in rows for items not loaded yet; never sent by the host.
        /// </summary>
        public bool LoadingPlaceholder { get; set; }
    }
}
