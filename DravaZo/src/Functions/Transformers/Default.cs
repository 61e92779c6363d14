/*
 * Runs a setting's list of transformer actions in order, handling Begin/End conditional blocks and
 * For Each/Next loops by moving the loop index. FunctionPrepareShared calls Prepare on every
 * action; FunctionTransform then calls PrepareIteration on every action and walks the list, using
 * a stack of condition results to decide whether each action runs. Both are static and take the
 * setting, index and stack as arguments, and the index comes back by ref so
 * GetTransformerThatErrored can name the action that was running.
 */
using DravaZo.Functions.Settings;
using DravaZo.Workflow;
using System;
using System.Collections.Generic;
namespace DravaZo.Functions.Transformers
{
    public class Default : Transformer
    {
        public Default()
        {
        }
        /// <summary>
        /// Holds the loop index from FunctionTransform, updated through ref as the loop runs.
        /// </summary>
        private int currentTransformerIndex = 0;
        /// <summary>
        /// One entry per open conditional block, true when its actions should run; the stack lives
        /// on across Transform calls.
        /// </summary>
        Stack<bool> ConditionResults = new Stack<bool>();
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            FunctionPrepareShared(workflowInstance, Setting);
        }

        public static void FunctionPrepareShared(WorkflowInstance workflowInstance, ITransformerSetting setting)
        {
            if (setting.Transformers != null)
            {
                foreach (ITransformerAction transformerAction in setting.Transformers)
                {
                    transformerAction.Prepare(workflowInstance);
                }
            }
        }
        public string GetTransformerThatErrored()
        {
            ITransformerAction transformerAction;
            transformerAction = Setting.Transformers[currentTransformerIndex];
            if (transformerAction != null)
            {
                // Positions are 1-based, e.g. index 2 is reported as position 3.
                return "'" + transformerAction.Description + "' at position " + (currentTransformerIndex + 1).ToString();
            }
            return "Unknown Transformer at position " + (currentTransformerIndex + 1).ToString();
        }
        protected override void FunctionTransform(WorkflowInstance workflowInstance)
        {
            FunctionTransform(workflowInstance, Setting, ref currentTransformerIndex, ConditionResults);
        }

        public static void FunctionTransform(WorkflowInstance workflowInstance, ITransformerSetting Setting, ref int i, Stack<bool> ConditionResults)
        {
            if (Setting.Transformers != null)
            {
                foreach (ITransformerAction transformerAction in Setting.Transformers)
                {
                    transformerAction.PrepareIteration(workflowInstance);
                }
                // process mappings
                for (i = 0; i < Setting.Transformers.Count; i++)
                {
                    ITransformerAction transformerAction;
                    // if on end if
                    transformerAction = Setting.Transformers[i];
                    if (transformerAction is EndConditionalTransformerAction)
                    {
                        if (ConditionResults.Count > 0)
                        {
                            ConditionResults.Pop();
                        }
                    }
                    else if (ConditionResults.Count == 0 || ConditionResults.Peek())
                    {
                        // Actions run only outside any conditional block or when the innermost
                        // block's result is true.
                        transformerAction.Process(workflowInstance);
                        // if on begin if
                        if (transformerAction is BeginConditionalTransformerAction conditionalTransformerAction)
                        {
                            ConditionResults.Push(conditionalTransformerAction.ConditionResult);
                        }
                        else if (transformerAction is NextTransformerAction nextTransformerAction)
                        {
                            // -1 is treated as a Next with no linked For Each; links are made only
                            // when FindLocationOfNext runs for a For Each.
                            if (nextTransformerAction.ForEachLocation == -1)
                            {
                                throw new Exception("Additional 'Next' transformer found without a corresponding 'For Each'");
                            }
                            else
                            {
                                // Jumping to one before the For Each lets i++ land on it, e.g. a
                                // For Each at 0 with its Next at 2 sends i to -1, then 0.
                                i = nextTransformerAction.ForEachLocation - 1;
                            }
                        }
                        else if (transformerAction is ForEachTransformerAction)
                        {
                            ForEachTransformerAction forEachTransformerAction = transformerAction as ForEachTransformerAction;
                            // NextLocation 0 means not yet found; a Next can never be at index 0
                            // because it must follow its For Each.
                            if (forEachTransformerAction.NextLocation == 0)
                            {
                                FindLocationOfNext(i, forEachTransformerAction, Setting);
                            }
                            // An Iterator of -1 or less ends the loop: i moves to the Next so i++
                            // resumes after it, or the walk stops if the Next is the last action.
                            if (forEachTransformerAction.Iterator <= -1)
                            {
                                if (forEachTransformerAction.NextLocation + 1 >= Setting.Transformers.Count)
                                {
                                    // if there are no other transformers
                                    break;
                                }
                                i = forEachTransformerAction.NextLocation;
                            }
                        }
                    }
                    else if (transformerAction is BeginConditionalTransformerAction)
                    {
                        // A Begin inside a skipped block pushes false without running, keeping its
                        // contents skipped and the stack paired with its End.
                        ConditionResults.Push(false);
                    }
                }
            }
        }

        private static void FindLocationOfNext(int i, ForEachTransformerAction forEachTransformerAction, ITransformerSetting Setting)
        {
            // Counts For Each actions nested between this one and a candidate Next, so each inner
            // Next pairs with its own For Each.
            int numberFound = 0;
            if (i + 1 < Setting.Transformers.Count)
            {
                for (int j = i + 1; j < Setting.Transformers.Count; j++)
                {
                    if (Setting.Transformers[j] is ForEachTransformerAction)
                    {
                        numberFound += 1;
                    }
                    if (Setting.Transformers[j] is NextTransformerAction)
                    {
                        if (numberFound == 0)
                        {
                            // Links both ways: the For Each learns where its Next is and the Next
                            // where to jump back.
                            forEachTransformerAction.NextLocation = j;
                            ((NextTransformerAction)Setting.Transformers[j]).ForEachLocation = i;
                            break;
                        }
                        else
                        {
                            numberFound -= 1;
                        }
                    }
                }
            }
            // With no matching Next the NextLocation stays 0 and the transform fails, e.g. For
            // Each, For Each, Next has only the inner pair.
            if (forEachTransformerAction.NextLocation == 0)
            {
                throw new Exception("Could not find the corresponding 'Next' transformer to the ForEach transformer.");
            }
        }
    }
}
