/*
 * Sends messages to a web service for the editor, either once through FunctionSend or repeatedly
 * through AutomaticSend, which takes each message from a source provider before sending it.
 * FunctionPrepare must run first because it looks up the automatic-send and source-provider
 * settings for this send connection, and FunctionAutomaticSend reads both. When a response arrives
 * and LoadResult is on, the whole response text is raised to the Manager as an AckMessage.
 */
using DravaZo.Functions.SourceProviders;
using System;

namespace DravaZo.Functions.EditorSendingBehaviors
{
    public class WebServiceEditor : Senders.WebServiceSender, Functions.EditorSendingBehaviours.IEditorSendingBehaviour
    {
        private Settings.IAutomaticSendSetting autoSettings;
        private Settings.ISourceProviderSetting sourceProviderSetting;
        /// <summary>
        /// Created on the first automatic send and then reused, so later calls keep their place in
        /// the same source.
        /// </summary>
        private ISourceProvider sourceProvider;

        public WebServiceEditor()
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
                // Failures are reported through Errored, and the caller gets null instead of a
                // source provider.
                Errored(workflowInstance, "Error sending." + ex.Message, ex);
            }
            return null;
        }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            autoSettings = SystemSettings.Instance.GetAutomaticSendConnectionBySendConnection(Setting);
            sourceProviderSetting = SystemSettings.Instance.GetSourceProviderBySendConnection(Setting);
        }

        public Settings.Senders.IWebServiceEditorSetting Setting
        {
            get
            {
                return baseSetting as Settings.Senders.IWebServiceEditorSetting;
            }
        }

        protected ISourceProvider FunctionAutomaticSend(WorkflowInstance workflowInstance)
        {
            if (sourceProvider == null)
            {
                sourceProvider = FunctionHelpers.GetSourceProviderInstance(sourceProviderSetting, Manager, workflowInstance);
            }

            // The two flags are checked independently: when both are set, GetNext runs and then
            // GetFirst runs after it.
            if (autoSettings.MoveNext)
                sourceProvider.GetNext(workflowInstance);

            //resend current message
            if (autoSettings.MoveStatic)
                sourceProvider.GetFirst(workflowInstance);

            // Nothing is sent when the source has no message, has errored or is still pending. The
            // provider is returned either way so the caller can inspect its state.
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
                EnvironmentFunctions.Instance.Invoke(() =>
                {
                    var ackResponse = GetACKResponseForHL7V2Editor(workflowInstance.ResponseMessage.Text);
                    if (ackResponse != null) Manager.RaiseMessageReceived(ackResponse);
                });
            }
        }

        private AckMessage GetACKResponseForHL7V2Editor(string responseData)
        {
            // A missing response, or LoadResult turned off, yields null, so no MessageReceived
            // event is raised.
            if (responseData == null || !Setting.LoadResult)
            {
                return null;
            }

            return new AckMessage(responseData, false);
        }
    }
}
