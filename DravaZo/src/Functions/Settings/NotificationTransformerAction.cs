/*
 * A transformer that raises a notification. The value read from its source becomes the
 * notification text, tagged with the workflow instance id, the Critical flag and
 * "NotificationTransformer" as the origin.
 */
using DravaZo.Notifications;
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class NotificationTransformerAction : TransformerAction
    {
        public override string ToString()
        {
            return "Notification";
        }

        private Guid toSetting;
        public Guid ToSetting { get { return toSetting; } set { toSetting = value; NotifyPropertyChanged("ToSetting"); } }

        private MessageSourceDirection toDirection;
        public MessageSourceDirection ToDirection { get { return toDirection; } set { toDirection = value; NotifyPropertyChanged("ToDirection"); } }


        public bool Critical { get; set; }

        /// <summary>
        /// Gets its value from the base Process, which resolves the source path first.
        /// </summary>
        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            NotificationsManager.Instance.CreateNotification(fromValue, workflowInstance.Id, Critical, "NotificationTransformer");

        }
        [Newtonsoft.Json.JsonIgnore]
        public override string TransformerName { get { return "Notification"; } }

        /// <summary>
        /// Overridden with an empty body, so no preparation takes place before a run.
        /// </summary>
        public override void Prepare(WorkflowInstance workflowInstance)
        {
        }
    }
}
