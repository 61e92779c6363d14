/*
 * Receives HTTP requests through an HttpReceiverService and runs each one through the workflow as
 * a message, returning the workflow's response to the caller. FunctionPrepare starts the service
 * on one of two paths. It either registers a URL and gives the service its own HttpListener, or,
 * when the integration host's address is used, builds the service from the setting alone.
 * FunctionGetNext takes at most one request per call from the inbound queue, copies its details
 * into workflow variables, raises MessageReceived and passes the item back for its response.
 * FunctionCanceled and FunctionClosed stop the service and wait briefly for both queues to drain.
 */
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.GlobalVariables;
using DravaZo.Http;
using DravaZo.MessageLog;
using System;
using System.Net;
using System.Threading;
using DravaZo.Integrations;

namespace DravaZo.Functions.Receivers
{
    public class HttpReceiver : Receiver
    {
        public HttpReceiver() { }
        public IHttpReceiverSetting Setting
        {
            get { return (IHttpReceiverSetting)this.baseSetting; }
        }
        public override event MessageReceivedEventHandler MessageReceived;
        private HttpReceiverService httpReceiverService;
        
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            try
            {
                if (!Setting.UseIntegrationHostServiceAddress)
                {
                    // The URL goes through HttpHelpers, using either the default certificate or
                    // the one named by the configured thumbprint.
                    if (Setting.UseDefaultSSLCertificate)
                        HttpHelpers.EnableUrlToBeOpenedWithoutElevation(Setting.GetURL(true), HttpHelpers.AssemblyGuid);
                    else
                        HttpHelpers.EnableUrlToBeOpenedWithoutElevation(Setting.GetURL(true), HttpHelpers.AssemblyGuid, Setting.CertificateThumbPrint);
                    HttpListener httpListener = new HttpListener();
                    httpReceiverService = new HttpReceiverService(httpListener, Setting);
                }
                else
                {
                    httpReceiverService = new HttpReceiverService(Setting);
                }
                httpReceiverService.Start();
            }
            catch (System.ServiceModel.AddressAccessDeniedException e)
            {
                throw new Exception("Are you running as admininstrator?\r\n\r\n" + e.Message, e);
            }
            catch (System.ServiceModel.AddressAlreadyInUseException e)
            {
                throw new Exception("To see what app currently bound to the port run 'netsh http show urlacl'\r\n\r\nTo remove a port binding run 'netsh http delete urlacl url=urlcurrentlyregisteredtoport'\r\n\r\n" + e.Message, e);
            }
        }

        protected override void FunctionCanceled()
        {
            base.FunctionCanceled();
            if (httpReceiverService != null)
            {
                httpReceiverService.Cancel();
                // After a 100 ms pause, this waits up to 2 seconds for both queues to empty. It
                // returns whether or not they emptied, so shutdown waits about 2.1 seconds at
                // most.
                Thread.Sleep(100);
                SpinWait.SpinUntil(() => (httpReceiverService.InboundMessageQueue.Count == 0 && httpReceiverService.OutboundMessageQueue.Count == 0), 2000); //Wait up to 2 seconds for Queue Responses to finish processing
            }
        }
        protected override void FunctionClosed()
        {
            base.FunctionClosed();
            if (httpReceiverService != null)
            {
                httpReceiverService.Close();
                Thread.Sleep(100);
                SpinWait.SpinUntil(() => (httpReceiverService.InboundMessageQueue.Count == 0 && httpReceiverService.OutboundMessageQueue.Count == 0), 2000); //Wait up to 2 seconds for Queue Responses to finish processing
            }
        }
        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            QueueItem item = null;
            try
            {

                // The 200 bounds the wait for a request. The queue is then checked under its own
                // lock, and an empty queue sets Pending and returns.
                httpReceiverService.WaitForInboundMessage(200);

                lock (httpReceiverService.InboundMessageQueue)
                {
                    if (httpReceiverService.InboundMessageQueue.Count == 0)
                    {
                        this.Pending = true;
                        return;
                    }
                    // Pending is cleared only once an item has actually been taken.
                    this.Pending = false;
                    item = httpReceiverService.InboundMessageQueue.Dequeue();
                }
                
                // An item that carries an ErrorMessage is raised as an exception, and the catch
                // below does not return it again.
                if (!string.IsNullOrEmpty(item.ErrorMessage))
                    throw new Exception(item.ErrorMessage);

                workflowInstance.SetVariable("HttpMethod", item.HttpMethod);
                if (!string.IsNullOrEmpty(item.ClientIP))
                    workflowInstance.SetVariable("ClientIP", item.ClientIP);

                if (Setting.ExtractParameters)
                {
                    // Defaults are applied first, then request values. A configured parameter
                    // whose sample is marked as default starts with that sample, and a non-empty
                    // value in the request overrides it. Example: with id configured and a default
                    // of 0, ?id=7 gives 7, ?id= keeps 0, and an unconfigured ?x=1 is ignored.
                    foreach (var sampleParameter in Setting.QueryStringParameters)
                        if (sampleParameter.Value.SampleValueIsDefaultValue)
                            workflowInstance.SetVariable(sampleParameter.Key, sampleParameter.Value.SampleVariableValue);
                    foreach (var inboundParameter in item.InboundParameters)
                        if (Setting.QueryStringParameters.ContainsKey(inboundParameter.Key) && inboundParameter.Value!= "")
                            workflowInstance.SetVariable(inboundParameter.Key, inboundParameter.Value);
                    
                }

                if (Setting.ExtractUrlSections)
                {
                    foreach (var urlSection in Setting.UrlSections)
                        if (urlSection.SampleValueIsDefaultValue)
                            workflowInstance.SetVariable(urlSection.VariableName, urlSection.SampleVariableValue);

                    // Sections match by position, up to the shorter of the two lists. With two
                    // configured and three received, the third is ignored. An empty received
                    // section keeps its default, and values are unescaped, so a%20b becomes "a b".
                    for (int i = 0; i < Math.Min(Setting.UrlSections.Count,item.UrlSections.Length); i++)
                        if (item.UrlSections[i] != "")
                            workflowInstance.SetVariable(Setting.UrlSections[i].VariableName, Uri.UnescapeDataString(item.UrlSections[i]));
                }

                MessageLogger.Instance.AddMessage(new DravaZo.MessageLog.MessageEvent(item.Message, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));
                
                // The message is disposed as soon as the MessageReceived handlers return, so it is
                // valid only during that call.
                using (IMessage message = FunctionHelpers.GetFunctionMessage(item.Message, Setting.MessageType, Setting.MessageTypeOptions))
                {
                    workflowInstance.AddActivity(message, Setting.Id);
                    
                    if (MessageReceived != null)
                        MessageReceived(this, ref workflowInstance);
                }

                if (!Setting.ReturnNoResponse)
                {
                    // A missing response becomes an empty body. With ReturnNoResponse, the item's
                    // ResponseMessage is left untouched, but the item is still handed back below.
                    string responseMessageText = workflowInstance.ResponseMessage == null ? "" : workflowInstance.ResponseMessage.Text;
                    MessageLogger.Instance.AddMessage(new DravaZo.MessageLog.MessageEvent(responseMessageText, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));
                    item.ResponseMessage = responseMessageText;
                }

                httpReceiverService.ReturnResponseMessage(item);

                
            }
            catch (Exception e)
            {
                // The failure is recorded on the workflow first, before the item is handed back.
                this.Errored(workflowInstance, e.Message, e);

                // A request taken from the queue is still answered, so its caller does not wait
                // for a response that never comes. An error item's request was answered already.
                if (item != null && string.IsNullOrEmpty(item.ErrorMessage))
                    httpReceiverService.ReturnResponseMessage(item);
            }
        }

      
    }
}
