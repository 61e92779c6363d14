/*
 * Holds free text for a list of transformer actions; running it changes nothing in the workflow
 * instance, because SetTheToValue is empty.
 */
using DravaZo.Functions.Settings;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public class CommentTransformerAction : TransformerAction
    {
        private string comment;

        /// <summary>
        /// Change notification lets a bound editor refresh when the text is edited.
        /// </summary>
        public string Comment { get => comment; set { comment = value; NotifyPropertyChanged("Comment"); } }

        public override string ToString()
        {
            return "Comment";
        }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            //comment does nothing...
        }

        [JsonIgnore]
        public override string TransformerName => "Comment";
    }
}
