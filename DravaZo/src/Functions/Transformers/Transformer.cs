/*
 * Base class for functions that change the workflow's message. Transform runs the subclass's
 * FunctionTransform, sets the status to Processing and returns true. Off the QueueThreadWorker
 * thread it also records the transformer for the current message. Any exception is passed to
 * Errored and false is returned instead, so callers branch on the result rather than catching.
 */
using System;
namespace DravaZo.Functions.Transformers
{
    public abstract class Transformer : FunctionProvider, ITransformer
    {
        protected abstract void FunctionTransform(WorkflowInstance workflowInstance);
        public DravaZo.Functions.Settings.ITransformerSetting Setting { get { return (DravaZo.Functions.Settings.ITransformerSetting)baseSetting; } }
        public bool Transform(WorkflowInstance workflowInstance)
        {
            try
            {
                FunctionTransform(workflowInstance);
                Status = FunctionProviderStatuses.Processing;
                if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }
                return true;
            }
            catch (Exception ex)
            {
                string transformerThatErrored = "";
                // For a Default transformer, the name of the inner transformer that failed is
                // added in parentheses. Otherwise the text reads "Transformer Error :" followed by
                // the exception message.
                if (this is Default d)
                {
                    transformerThatErrored = "(" + d.GetTransformerThatErrored() + ")";
                }
                Errored(workflowInstance, "Transformer Error " + transformerThatErrored + ":  " + ex.Message, ex: ex);
                return false;
            }
        }
    }
}
