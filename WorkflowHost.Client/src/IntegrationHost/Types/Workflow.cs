using System;

namespace IntegrationHost.Types
{
    /// <summary>
    /// The host's state of one imported workflow; its id is the id of the workflow's receiver
    /// setting.
    /// </summary>
    [Serializable]
    public class Workflow
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Saved with the host's settings, so a running workflow starts again with the host.
        /// </summary>
        public bool IsRunning { get; set; }

        public bool HasErrored { get; set; }

        public string ErrorMessage { get; set; }

        public int MessagesCount { get; set; }

        public int FailedMessagesCount { get; set; }

        public DateTime LastModified { get; set; }

        /// <summary>
        /// True while an enabled schedule is set for this workflow.
        /// </summary>
        public bool HasSchedule { get; set; }
    }
}
