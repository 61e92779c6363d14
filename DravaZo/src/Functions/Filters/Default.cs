/*
 * Standard filter that decides from the configured conditions whether a message is filtered out.
 * It runs its transformers through the shared transformer code and tracks which one is running, so
 * an error can name it.
 */
using DravaZo.MessageFilters;
using System.Collections.Generic;
using System.Linq;

namespace DravaZo.Functions.Filters
{
    public class Default : FilterHost
    {
        /// <summary>
        /// Updated by reference during transformation, so it points at the transformer that was
        /// running when one throws.
        /// </summary>
        private int currentTransformerIndex;
        private Stack<bool> ConditionResults = new Stack<bool>();

        public Default()
        {
            //default constructor
        }

        protected override bool FunctionFilter(WorkflowInstance workflowInstance)
        {
            if (base.Setting.Filters == null || base.Setting.Filters.Count == 0)
            {
                // ie no filters, just pass it on.
                return false;
            }
            // True means the message is filtered out, so the condition result is negated and
            // conditions that hold let the message through.
            return !MessageFilter.EvaluateConditions(workflowInstance, base.Setting.Filters.ToList());
        }

        public string GetTransformerThatErrored()
        {
            var transformerAction = Setting.Transformers[currentTransformerIndex];
            // The position is reported one-based, so index 2 reads as "at position 3".
            if (transformerAction != null) return "'" + transformerAction.Description + "' at position " + (currentTransformerIndex+1).ToString();

            return "Unknown Filter Transformer at position " + (currentTransformerIndex + 1).ToString();
        }

        protected override void FunctionTransform(WorkflowInstance workflowInstance)
        {
            Transformers.Default.FunctionTransform(workflowInstance, Setting, ref currentTransformerIndex, ConditionResults);

        }

    }
}
