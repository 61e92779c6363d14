/*
 * Base for filters that also transform. FilterMessage and Transform wrap the abstract
 * FunctionFilter and FunctionTransform with shared status bookkeeping and error reporting.
 * Preparation hands this filter's settings to the shared transformer preparation. Both entry
 * points return true when the work ran without an exception and false after reporting an error;
 * the return value does not say whether the message was filtered.
 */
using System;
using System.Linq;
using System.Threading;
using DravaZo.Functions.Transformers;

namespace DravaZo.Functions.Filters
{
    public abstract class FilterHost : FunctionProvider, IFilter, ITransformer
    {
        protected abstract bool FunctionFilter(WorkflowInstance workflowInstance);
        protected abstract void FunctionTransform(WorkflowInstance workflowInstance);

        public FilterHost()
        {
            //default constructor
        }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            Transformers.Default.FunctionPrepareShared(workflowInstance, Setting);
        }

        public Settings.IFilterSetting Setting
        {
            get
            {
                return baseSetting as Settings.IFilterSetting;
            }
        }

        #region IFilter
        public bool FilterMessage(WorkflowInstance workflowInstance)
        {
            try
            {
                var result = FunctionFilter(workflowInstance);
                ((ActivityInstance)workflowInstance.CurrentActivityInstance).Filtered = result;
                // A true result always marks the current activity as filtered. The whole workflow
                // instance is marked filtered only when it has at most one activity.
                if (result == true && workflowInstance.Activities.Count <= 1)
                {
                    workflowInstance.Filtered = true;
                }

                Status = FunctionProviderStatuses.Processing;
                // Work done on the thread named QueueThreadWorker is not added to the Manager's
                // list for the current message.
                if (Thread.CurrentThread.Name != "QueueThreadWorker") Manager.FunctionsProcessedForCurrentMessage.Add(this);
            }
            catch (Exception ex)
            {
                Errored(workflowInstance, "Filter Error:  " + ex.Message, ex);
                return false;
            }

            return true;
        }

        #endregion

        #region Transformer
        public bool Transform(WorkflowInstance workflowInstance)
        {
            try
            {
                FunctionTransform(workflowInstance);
                
                Status = FunctionProviderStatuses.Processing;
                if (Thread.CurrentThread.Name != "QueueThreadWorker") Manager.FunctionsProcessedForCurrentMessage.Add(this);
            }
            catch (Exception ex)
            {
                string transformerThatErrored = "";
                // Only the Default filter tracks transformer positions, so only its errors include
                // text such as "('desc' at position 2)".
                if (this is Default)
                {
                    transformerThatErrored =  "(" + ((Default)this).GetTransformerThatErrored() + ")";
                } 

                Errored(workflowInstance, "Filter Transformer Error " + transformerThatErrored + ":  " + ex.Message, ex);
                return false;
            }

            return true;
        }
        #endregion
    }
}
