/*
 * Produces an empty message every Setting.Interval by alternating two kinds of FunctionGetNext
 * call: a firing call, which adds the message, raises MessageReceived and runs any transformers,
 * and waiting calls, which sleep 10 ms and report Pending until the interval has passed.
 */
using DravaZo.Functions.Settings.Receivers;
using System;

namespace DravaZo.Functions.Receivers;

public class Timer : Receiver
{
    public Timer()
    {

    }

    public ITimerReceiverSetting Setting => (ITimerReceiverSetting)baseSetting;

    int iterations = 0;
    /// <summary>
    /// Starts as true so that the first call fires at once.
    /// </summary>
    bool timerCompleted = true;

    DateTime nextSendTime = DateTime.Now;

    protected override void FunctionPrepare(WorkflowInstance workflowInstance)
    {
    }

    protected override void FunctionClosed()
    {
        base.FunctionClosed();
    }

    public override event MessageReceivedEventHandler MessageReceived;

    protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
    {
        // When this is enabled, a single filtered activity marks the whole instance as filtered
        // before the base handling runs.
        if (Setting.FilterIfAnyActivityIsFiltered)
        {
            var isFiltered = false;
            foreach (var item in workflowInstance.Activities)
            {
                if (item.Filtered)
                {
                    isFiltered = true;
                    break;
                }
            }

            if (isFiltered)
            {
                workflowInstance.Filtered = true;
            }
        }


        base.FunctionAllFunctionsSucceded(workflowInstance);
    }

    protected override void FunctionGetNext(WorkflowInstance workflowInstance)
    {
        Pending = false;

        if (timerCompleted == true)
        {
            timerCompleted = false;
            iterations++;
            workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage("", Setting.MessageType, Setting.MessageTypeOptions), Setting.Id);

            MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent("", workflowInstance, Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Received));

            MessageReceived(this, ref workflowInstance);

            if (Setting.Transformers != Guid.Empty)
            {
                if (!Setting.TransformersNotAvailable)
                {
                    Manager.ProcessTransformers(Setting.Transformers, workflowInstance);
                }
            }

            // With EndAfterProcessing set and Iterations at 3, the third firing sets Finished.
            if (Setting.EndAfterProcessing && (this.iterations >= Setting.Iterations))
            {
                Finished = true;
            }

            nextSendTime = DateTime.Now + Setting.Interval;
        }
        else
        {
            // A due time only re-enables firing and returns Pending; the message comes on the
            // following call, which sets nextSendTime again from its own time. With a 5 s
            // interval: firing at 0, re-arming at about 5 s, and the next firing right after.
            if (nextSendTime <= DateTime.Now)
            {
                timerCompleted = true;
                nextSendTime = DateTime.Now + Setting.Interval;
                Pending = true;
                return;
            }

            System.Threading.Thread.Sleep(10);
            Pending = true;
        }
    }
}
