/*
 * Marks the end of a conditional block in a transformer list. It reads and writes no values.
 * TransformerAction.SetIndentDepth lines it up with its Begin Conditional and gives it that
 * opener's PairId.
 */
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class EndConditionalTransformerAction : TransformerAction, ITransformerActionWithPair
    {
        public override string ToString()
        {
            return "End Conditional";
        }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            
        }

        [Newtonsoft.Json.JsonIgnore]
        public override string TransformerName { get { return "End Conditional"; } }

        public int PairId { get; set; }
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
