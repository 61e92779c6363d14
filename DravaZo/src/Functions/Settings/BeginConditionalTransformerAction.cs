/*
 * Marks the start of a conditional block of transformer actions and decides its outcome by
 * evaluating its own message filters against the running workflow instance. The result is kept in
 * ConditionResult. The same filters also drive search highlighting, and cloning can swap in a
 * reordered filter list.
 */
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.MessageFilters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public class BeginConditionalTransformerAction : TransformerAction, ITransformerActionWithPair
    {
        public override string ToString()
        {
            return "Begin Conditional";
        }

        bool isPairSelected;
        public bool ConditionResult { get; set; }
        /// <summary>
        /// The incoming value is not used here; the outcome comes only from Filters, evaluated
        /// against the instance and stored for later reading.
        /// </summary>
        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            this.ConditionResult = MessageFilter.EvaluateConditions(workflowInstance, Filters.ToList());
        }

        [JsonIgnore]
        public override string TransformerName => "Begin Conditional";
        public int PairId { get; set; }
        public bool IsPairSelected { get => isPairSelected; set { isPairSelected = value; NotifyPropertyChanged("IsPairSelected"); } }

        public ObservableCollection<MessageFilter> Filters { get; set; } = new ObservableCollection<MessageFilter>();
        public List<DravaZo.MessageFilters.MessageFilter> NewArrangedFilters { get; set; }

        public override void Highlight(string text, MessageSourceDirection direction, Guid setting)
        {
            if(string.IsNullOrEmpty(text))
            {
                IsHighlighted = false;
                return;
            }

            base.Highlight(text, direction, setting);
            if (IsHighlighted)
                return;

            // For each filter, the compared-to side is checked first, but only when its comparer
            // uses a value; then its source path is checked. The first hit ends the search with
            // IsHighlighted true.
            foreach(MessageFilter filter in Filters)
            {
                if(filter.ComparerUsesValue())
                {
                    IsHighlighted = HighlightTextValue(filter.ToPath, filter.ToSetting, filter.ToDirection, text, direction, setting);
                    if (IsHighlighted) return;
                }
                IsHighlighted = HighlightTextValue(filter.Path, filter.FromSetting, filter.FromDirection, text, direction, setting);
                if (IsHighlighted) return;
            }
        }

        public override ITransformerAction Clone()
        {
            // When NewArrangedFilters has been set, the clone gets a new collection built from it
            // in that order; otherwise Filters stays as base.Clone left it.
            BeginConditionalTransformerAction clone = (BeginConditionalTransformerAction)base.Clone();
            if (NewArrangedFilters != null)
                clone.Filters = new ObservableCollection<MessageFilter>(NewArrangedFilters);
            return clone;
        }
    }
}
