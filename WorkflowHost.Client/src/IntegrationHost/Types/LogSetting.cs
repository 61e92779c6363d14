using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>
    /// How messages are logged. The one with an empty WorkflowId is the host's and is applied to
    /// the message logger; a new one holds the logger's own defaults.
    /// </summary>
    [Serializable]
    public class LogSetting
    {
        public Guid WorkflowId { get; set; }

        public bool IsEnabled { get; set; } = true;

        public LogLocations LogLocation { get; set; }

        /// <summary>
        /// The most messages kept in memory for each workflow.
        /// </summary>
        public int MaxRecords { get; set; } = 1000;

        public bool RecordSource { get; set; }

        public bool RecordResponse { get; set; }

        public bool RecordActivities { get; set; }

        public bool RecordVariables { get; set; }

        /// <summary>
        /// Variables are logged again against each activity.
        /// </summary>
        public bool RecordVariablesPerActivity { get; set; }

        /// <summary>
        /// Database records older than this are purged.
        /// </summary>
        public int PurgeDays { get; set; } = 30;

        public string ConnectionString { get; set; }

        public bool WriteBatched { get; set; }

        public int PurgeTimerSeconds { get; set; }

        public int BatchTimerMilliseconds { get; set; }

        /// <summary>
        /// Longer messages are cut to this length.
        /// </summary>
        public int MaxMessageSize { get; set; } = 100000;

        public LogExemptionStyles ActivityExemptionStyle { get; set; }

        public List<Guid> IncludedActivities { get; set; } = new List<Guid>();

        public List<Guid> ExcludedActivities { get; set; } = new List<Guid>();

        public LogExemptionStyles VariableExemptionStyle { get; set; }

        public List<string> IncludedVariables { get; set; } = new List<string>();

        public List<string> ExcludedVariables { get; set; } = new List<string>();
    }
}
