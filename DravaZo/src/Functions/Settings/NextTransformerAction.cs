/*
 * Closes a For Each block in a transformer list. It does no transformation itself. SetIndentDepth
 * pairs it with the most recent unmatched For Each through PairId and indents it to the same
 * depth.
 */
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class NextTransformerAction : TransformerAction, ITransformerActionWithPair
    {
        public override string ToString()
        {
            return "Next";
        }
        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {

        }

        [Newtonsoft.Json.JsonIgnore]
        public override string TransformerName { get { return "Next"; } }

        public int ForEachLocation { get; internal set; }
        public override void PrepareIteration(WorkflowInstance workflowInstance)
        {
            // -1 until a For Each finds this Next, so a Next without one is reported.
            ForEachLocation = -1;
        }

        public int PairId { get; set; }


        /// <summary>
        /// Excluded from binary serialization, so a deserialized Next starts unselected.
        /// </summary>
        [NonSerialized]
        private bool isPairSelected;
        public bool IsPairSelected {
            get
            {
                return isPairSelected;
            }
            set
            {
                isPairSelected = value;

                NotifyPropertyChanged("IsPairSelected");
            }
        }
    }
}
