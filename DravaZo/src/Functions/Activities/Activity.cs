/*
 * Runs one activity for a workflow instance in a fixed order. For a sender setting it first logs
 * Processing and builds the outgoing message from the runtime template. It then runs filters and
 * stops if they fail or mark the instance filtered, and runs any transformers. Last, it resolves
 * variables in the current message, hands senders to the manager and records the activity as
 * processed.
 */
using DravaZo.Functions.Activities ;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Activities;
using DravaZo.Integrations;
using DravaZo.MessageLog;
using System;
using System.Threading;

namespace DravaZo.Functions.Activities
{
    public class Activity : FunctionProvider, IActivity
    {
        public Activity() : base()
        {
        }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {

        }



        /// <summary>
        /// Typed view of the base setting; the cast throws if the setting is not an
        /// IActivitySetting.
        /// </summary>
        public new Settings.IActivitySetting Setting
        {
            get { return (Settings.IActivitySetting)base.baseSetting; }
        }

        public void ProcessActivity(WorkflowInstance workflowInstance)
        {
            ISenderSetting senderSetting = this.Setting as ISenderSetting;
            if (senderSetting != null)
            {
                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, this.Setting.Id, LogItemStatus.Processing));

                string messageTemplate = senderSetting.MessageTemplateRuntimeValue(workflowInstance);
                // A message is built when the template is non-empty or the type is Text, so an
                // empty Text template still yields a message; any other empty template records a
                // null message, so the activity still gets an entry.
                if (messageTemplate != "" || senderSetting.MessageType == MessageTypes.Text)
                {
                    try
                    {
                        IMessage msg = FunctionHelpers.GetFunctionMessage(messageTemplate, senderSetting.MessageType, senderSetting.MessageTypeOptions);
                        workflowInstance.AddActivity(msg, Setting.Id);
                    }
                    catch (Exception e)
                    {
                        // we want to add the templatevalue used and then the error
                        MessageLogger.Instance.AddMessage(new MessageEvent(messageTemplate, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));
                        MessageLogger.Instance.AddMessage(new MessageEvent(e.Message, workflowInstance, Setting.Id, LogItemStatus.Errored, LogItemDataType.Error));
                        throw;
                    }
                }
                else
                {
                    workflowInstance.AddActivity(null, Setting.Id);
                }
            }

            // A false result ends the activity with no log entry here; only a filtered current
            // instance gets a Filtered entry.
            if (!Manager.ProcessFilters(this.Setting.Filters, workflowInstance)) { return; }

            if (workflowInstance.CurrentActivityInstance.Filtered)
            {
                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, this.Setting.Id, LogItemStatus.Filtered));
                return;
            }

            // Guid.Empty means the activity has no transformers, and a false result from them ends
            // the activity.
            if (this.Setting.Transformers != Guid.Empty)
            {
                if (Manager.ProcessTransformers(this.Setting.Transformers, workflowInstance) == false)
                {
                    return;
                }
            }

            // The direct cast throws if the current message is not a FunctionMessage; a null
            // message skips variable processing.
            FunctionMessage fMsg = (FunctionMessage)workflowInstance.Message;
            if (fMsg != null)
            {
                fMsg.ProcessVariables(workflowInstance);
            }

            if (senderSetting != null)
            {
                Manager.ProcessSender(senderSetting, workflowInstance);
            }

            // Activities run on a thread named "QueueThreadWorker" are not added to the manager's
            // processed list.
            if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker")
            {
                Manager.FunctionsProcessedForCurrentMessage.Add(this);
            }
        }
    }
}
