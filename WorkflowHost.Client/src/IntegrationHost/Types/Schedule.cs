using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>
    /// When the host starts a stopped workflow: at StartTime on each of the Days. A workflow that
    /// is already running is left as it is.
    /// </summary>
    [Serializable]
    public class Schedule
    {
        public Guid WorkflowId { get; set; }

        public bool IsEnabled { get; set; }

        public List<DayOfWeek> Days { get; set; } = new List<DayOfWeek>();

        /// <summary>
        /// The time of day; only its hours and minutes count.
        /// </summary>
        public TimeSpan StartTime { get; set; }

        /// <summary>
        /// When the scheduler last started the workflow.
        /// </summary>
        public DateTime LastStarted { get; set; }

        /// <summary>
        /// True when the day and the minute of the time are the schedule's.
        /// </summary>
        public bool RunsAtThisTime(DateTime time)
        {
            return Days.Contains(time.DayOfWeek) && time.Hour == StartTime.Hours && time.Minute == StartTime.Minutes;
        }
    }
}
