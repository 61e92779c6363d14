/*
 * Sends messages over HTTP for the editor, either once via FunctionSend or repeatedly via
 * AutomaticSend, which takes each message from a source provider created on first use.
 * FunctionPrepare looks up the automatic-send and source-provider settings for this connection,
 * and FunctionAutomaticSend depends on them. A response is raised to the Manager as an AckMessage
 * only if it parses with an MSH segment and LoadResult is on.
 */
using System;
using DravaZo.Functions.Senders;
using DravaZo.Functions.SourceProviders;

namespace DravaZo.Functions.EditorSendingBehaviours
{
    public class HttpEditor : HttpSender, IEditorSendingBehaviour
    {
        private Settings.IAutomaticSendSetting autoSettings;
        private Settings.ISourceProviderSetting sourceProviderSetting;
        /// <summary>
        /// Created on the first automatic send and kept for later calls.
        /// </summary>
        private ISourceProvider sourceProvider;

        public HttpEditor()
        {
        }

        public ISourceProvider AutomaticSend(WorkflowInstance workflowInstance)
        {           
            try
            {
                var result = FunctionAutomaticSend(workflowInstance);
                Status = FunctionProviderStatuses.Processing;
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
        }

        public Settings.EditorSendingBehaviours.IHttpEditorSetting Setting
        {
            get
            {
                return baseSetting as Settings.EditorSendingBehaviours.IHttpEditorSetting;
            }
        }

        protected ISourceProvider FunctionAutomaticSend(WorkflowInstance workflowInstance)
        {
            if (sourceProvider == null)
            {
                sourceProvider = FunctionHelpers.GetSourceProviderInstance(sourceProviderSetting, Manager, workflowInstance);
            }

            // The flags are checked independently: with both set, GetNext runs before GetFirst.
            if (autoSettings.MoveNext)
                sourceProvider.GetNext(workflowInstance);

            //resend current message
            if (autoSettings.MoveStatic)
                sourceProvider.GetFirst(workflowInstance);

            // No send happens without a message, after a source error, or while the source is
            // pending. The provider is still returned so the caller can check it.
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
                // Building and raising the AckMessage run through
                // EnvironmentFunctions.Instance.Invoke, and only when a response exists.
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
            // A response in which no MSH segment is found returns null, whatever LoadResult says.
            var responseMessageSegment = responseMessage.GetPart(new PathSplitter(SegmentsEnum.MSH)) as Segment;
            if (responseMessageSegment != null)
            {
                var messageControlId = responseMessageSegment.GetPartText(new PathSplitter("MSH", 10));
                var acknowledgementCode = responseMessage.GetPartText(new PathSplitter("MSA", 1));
                
                // LoadResult alone decides here. With it on, any response carrying an MSH segment
                // is wrapped whole as an AckMessage, whatever its MSA-1 code is.
                if (!Setting.LoadResult) return null;
                return new AckMessage(responseMessage.Text, false);
                
            }
            return null;
        }

    }
}
