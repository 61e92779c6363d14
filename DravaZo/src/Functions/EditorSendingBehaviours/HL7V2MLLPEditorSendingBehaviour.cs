/*
 * Sends HL7 v2 messages over MLLP for the editor, either once via FunctionSend or repeatedly via
 * AutomaticSend, which takes each message from a source provider created on first use.
 * FunctionPrepare looks up the automatic-send and source-provider settings for this connection and
 * then runs the base preparation; it must run before FunctionAutomaticSend reads those settings.
 * Each response is parsed as HL7, and its MSA-1 acknowledgement code, together with the matching
 * Load setting, decides whether the response is raised to the Manager as an AckMessage.
 */
using System;
using DravaZo.Functions.Senders;
using DravaZo.Functions.SourceProviders;

namespace DravaZo.Functions.EditorSendingBehaviours
{
    public class HL7V2MLLPEditorSendingBehaviour : MLLPSender, IEditorSendingBehaviour
    {
        private Settings.IAutomaticSendSetting autoSettings;
        private Settings.ISourceProviderSetting sourceProviderSetting;
        /// <summary>
        /// Created on the first automatic send and reused across later calls, so the source keeps
        /// its position.
        /// </summary>
        private ISourceProvider sourceProvider;

        public HL7V2MLLPEditorSendingBehaviour()
        {
        }
 
        public ISourceProvider AutomaticSend(WorkflowInstance workflowInstance)

        {
            try
            {
                var result = FunctionAutomaticSend(workflowInstance);
                Status = FunctionProviderStatuses.Processing;
                // Functions running on the thread named QueueThreadWorker are not added to the
                // Manager's list for the current message.
                if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker") Manager.FunctionsProcessedForCurrentMessage.Add(this);
                return result;
            }
            catch (Exception ex)
            {
                Errored(workflowInstance, "Error sending." + ex.Message, ex);
            }
            return null;
        }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            autoSettings = SystemSettings.Instance.GetAutomaticSendConnectionBySendConnection(Setting);
            sourceProviderSetting = SystemSettings.Instance.GetSourceProviderBySendConnection(Setting);
            base.FunctionPrepare(workflowInstance);
        }

        public Settings.EditorSendingBehaviours.IHL7V2EditorSendingBehaviourSetting Setting
        {
            get
            {
                return baseSetting as Settings.EditorSendingBehaviours.IHL7V2EditorSendingBehaviourSetting;
            }
        }

        protected ISourceProvider FunctionAutomaticSend(WorkflowInstance workflowInstance)
        {       
            if (sourceProvider == null)
            {
               sourceProvider = FunctionHelpers.GetSourceProviderInstance(sourceProviderSetting, Manager, workflowInstance);
            }
        

            // MoveNext and MoveStatic are checked independently: if both are set, GetNext runs
            // first and GetFirst runs after it.
            if (autoSettings.MoveNext)
                sourceProvider.GetNext(workflowInstance);

            //resend current message
            if (autoSettings.MoveStatic)
                sourceProvider.GetFirst(workflowInstance);

            // Sending is skipped when there is no message, the source has errored or it is still
            // pending. The provider is returned in every case.
            if (workflowInstance.Message != null && sourceProvider.Status != FunctionProviderStatuses.Errored && !sourceProvider.Pending)
            {
                FunctionSend(workflowInstance);
            }

            return sourceProvider;
        }

        protected override void FunctionSend(WorkflowInstance workflowInstance)
        {
            SendAndReturnResponse(workflowInstance);
            if (workflowInstance.ResponseMessage != null)
            {
                // Building and raising the acknowledgement go through
                // EnvironmentFunctions.Instance.Invoke, and only when a response came back.
                EnvironmentFunctions.Instance.Invoke(() =>
                {
                    var ackResponse = GetACKResponseForHL7V2Editor(workflowInstance.ResponseMessage.Text);
                    if (ackResponse != null) Manager.RaiseMessageReceived(ackResponse);
                });
            }
        }

        private AckMessage GetACKResponseForHL7V2Editor(string responseData)
        {
            if (responseData == null)
            {
                return null;
            }

            var responseMessage = new Message(responseData, false);
            // A response in which no MSH segment is found is not treated as an acknowledgement and
            // returns null.
            var responseMessageSegment = responseMessage.GetPart(new PathSplitter(SegmentsEnum.MSH)) as Segment;
            if (responseMessageSegment != null)
            {
                // MSH-10 holds the message control id, which is used here only in the debug log
                // lines.
                var messageControlId = responseMessageSegment.GetPartText(new PathSplitter("MSH", 10));
                // A missing MSA segment or MSA-1 gives an empty code, which is handled as an unknown
                // code below.
                var acknowledgementCode = responseMessage.GetPartText(new PathSplitter("MSA", 1));
                
                // The code is upper-cased before matching, so "ae" matches AE. AA, AE and AR each
                // have their own Load switch, and an unrecognised code is governed by
                // LoadApplicationError. For example, with LoadApplicationAccept off, an AA
                // response returns null and nothing is raised.
                switch (acknowledgementCode.ToUpper())
                {
                    case "AA":
                        Log.Instance.Debug("Application Accept for " + messageControlId);
                        if (!Setting.LoadApplicationAccept) return null;
                        else return new AckMessage(responseMessage.Text, false);
                    case "AE":
                        Log.Instance.Debug("Application Error for " + messageControlId);
                        if (!Setting.LoadApplicationError) return null;
                        return new AckMessage(responseMessage.Text, false);
                    case "AR":
                        Log.Instance.Debug("Application Reject for " + messageControlId);
                        if (!Setting.LoadApplicationReject) return null;
                        return new AckMessage(responseMessage.Text, false);
                    default:
                        Log.Instance.Debug("Cannot understand response from " + messageControlId);
                        if (!Setting.LoadApplicationError) return null;
                        else return new AckMessage(responseMessage.Text, false);
                }
            }
            return null;
        }
    }
}
