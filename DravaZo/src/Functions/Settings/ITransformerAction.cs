/*
 * A single transformer step reads from a path in a message chosen by setting, direction and type.
 * It is prepared, then processed against a workflow instance, and can also be cloned, described
 * and highlighted.
 */
using DravaZo.GlobalVariables;
using DravaZo.Workflow;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace DravaZo.Functions.Settings
{
    public interface ITransformerAction
    {
        void Process(WorkflowInstance workflowInstance);
        string FromPath { get; set; }
        Guid FromSetting { get; set; }
        MessageSourceDirection FromDirection { get; set; }
        DravaZo.Functions.MessageTypes FromType { get; set; }
        /// <summary>
        /// Prepare runs once per workflow instance; PrepareIteration runs for each iteration.
        /// </summary>
        void Prepare(WorkflowInstance workflowInstance);
        void PrepareIteration(WorkflowInstance workflowInstance);
        string Description { get; }
        /// <summary>
        /// JsonIgnore keeps IndentDepth out of Json.NET output, so serialized settings do not store
        /// it.
        /// </summary>
        [JsonIgnore]
        int IndentDepth { get; set; }
        
        ITransformerAction Clone();

        void Highlight(string text, MessageSourceDirection direction, Guid setting);
    }

    /// <summary>
    /// Separate optional contract: an integer PairId and a selection flag.
    /// </summary>
    public interface ITransformerActionWithPair
    {
        int PairId { get; set; }

        bool IsPairSelected { get; set; }
    }
}
