/*
 * Base class for workflow function providers that runs each lifecycle step inside a try block and
 * sends any exception down one Errored path. Prepare stores the setting and manager and moves
 * Status from Constructed to Ready. AllFunctionsSucceded, RollBack, Cancel and Close set
 * Finalizing, RollingBack, Canceled or Closed around overridable hooks that do nothing by default.
 * Errored notifies the manager, logs, records ErrorMessage and sets Status to Errored.
 */
using DravaZo.MessageLog;

namespace DravaZo.Functions
{
    using DravaZo.Functions.Settings;
    using System;

    public abstract class FunctionProvider : IFunctionProvider
    {
        protected ISetting baseSetting;

        public FunctionProvider()
        {
            Status = FunctionProviderStatuses.Constructed;
        }

        public FunctionProviderStatuses Status { get; set; }

        public string ErrorMessage { get; set; }

        public ISendReceiveManager Manager { get; set; }

        /// <summary>
        /// The setting and manager are stored before FunctionPrepare runs, because a failure inside
        /// it calls Errored, which dereferences both. Status becomes Ready only if FunctionPrepare
        /// returns normally.
        /// </summary>
        public void Prepare(ISetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance = null)
        {
            try
            {
                baseSetting = setting;
                Manager = manager;
                FunctionPrepare(workflowInstance);
                Status = FunctionProviderStatuses.Ready;
            }
            catch (Exception ex)
            {
                // This overload gets no workflow instance, so a preparation failure is logged and
                // recorded but adds no message-log entry and does not error the workflow instance.
                // The exception text follows a CRLF pair, and
                // HL7V2MessageType.GenerateErrorMessage(string) keeps only the text after that
                // pair.
                Errored("Error preparing to start Workflow:\r\n\r\n" + ex.Message, ex);
            }
        }

        protected abstract void FunctionPrepare(WorkflowInstance workflowInstance);


        public void AllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            try
            {
                Status = FunctionProviderStatuses.Finalizing;
                FunctionAllFunctionsSucceded(workflowInstance);
            }
            catch (Exception ex)
            {
                Errored(workflowInstance, "Error finalizing. " + ex.Message, ex);
            }
        }

        public void RollBack(WorkflowInstance workflowInstance)
        {
            try
            {
                Status = FunctionProviderStatuses.RollingBack;
                FunctionRollBack(workflowInstance);
            }
            catch (Exception ex)
            {
                Errored(workflowInstance, "Error finalizing. " + ex.Message, ex);
            }
        }

        public void Cancel()
        {
            try
            {
                // Canceled is recorded only after FunctionCanceled returns; if the hook throws,
                // Errored sets Status to Errored instead, and Close behaves the same way.
                FunctionCanceled();
                Status = FunctionProviderStatuses.Canceled;
            }
            catch (Exception ex)
            {
                Errored("Error canceling." + ex.Message, ex);
            }
        }

        public void Close()
        {
            try
            {
                FunctionClosed();
                Status = FunctionProviderStatuses.Closed;
            }
            catch (Exception ex)
            {
                Errored("Error closing." + ex.Message, ex);
            }
        }

        protected virtual void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            //No action
        }

        protected virtual void FunctionRollBack(WorkflowInstance workflowInstance)
        {
            //No action
        }

        protected virtual void FunctionCanceled()
        {
            //No action
        }
        
        protected virtual void FunctionClosed()
        {
            //No action
        }

        protected void Errored(WorkflowInstance workflowInstance, string message)
        {
            Errored(workflowInstance, message, null);
        }

        protected void Errored(string message)
        {
            Errored(null, message, null);
        }

        protected void Errored(WorkflowInstance workflowInstance, Exception ex)
        {
            Errored(workflowInstance, ex.Message, ex);
        }

        protected void Errored(string message, Exception ex)
        {
            Errored(null, message, ex);
        }

        /// <summary>
        /// Every other Errored overload ends here. The manager is notified first, so Manager must
        /// already be set, as Prepare does, before any error is reported.
        /// </summary>
        protected void Errored(WorkflowInstance workflowInstance, string message, Exception ex)
        {
            Manager.Errored(this, baseSetting);
            if (workflowInstance != null)
            {
                // The message-log entry is keyed to the setting's Id. For transformer and filter
                // settings, the current activity instance's Id is used instead.
                Guid LogItemId;
                LogItemId = baseSetting.Id;
                if (baseSetting is TransformerSetting)
                    LogItemId = workflowInstance.CurrentActivityInstance.Id;
                if (baseSetting is FilterSetting)
                    LogItemId = workflowInstance.CurrentActivityInstance.Id;

                MessageLogger.Instance.AddMessage(new MessageEvent(message, workflowInstance, LogItemId, LogItemStatus.Errored, LogItemDataType.Error));
                // The workflow instance receives the message when it is non-empty, otherwise the
                // exception's message, otherwise null.
                if (string.IsNullOrEmpty(message))
                {
                    if (ex == null)
                    {
                        workflowInstance.Errored(null);
                    }
                    else
                    {
                        workflowInstance.Errored(ex.Message);
                    }
                }
                else
                {
                    workflowInstance.Errored(message);
                }
                
                
            }
            // ErrorMessage takes the given message. When an exception is present and message is
            // null, it takes the exception's message instead. When both are null, ErrorMessage
            // becomes null.
            if(ex == null)
            {
                Log.Instance.Error(baseSetting.Name + ": " + message);
                ErrorMessage = message;
            }
            else if (message == null)
            {
                Log.Instance.Error(ex, baseSetting.Name + ": ");
                ErrorMessage = ex.Message;
            }
            else
            {
                Log.Instance.Error(ex, baseSetting.Name + ": " + message);
                ErrorMessage = message;
            }
            
            Status = FunctionProviderStatuses.Errored;
           
        }
    }
}
