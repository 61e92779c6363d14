/*
 * Posts the workflow message to a SOAP endpoint and stores the reply as the current response.
 * SendAndReturnResponse logs the outgoing text and builds the request through CreateRequest.
 * CreateRequest uses IsEnvelope to decide whether to keep the message as it is or wrap it. The
 * request is uploaded with headers chosen by the SOAP version, and the reply is logged and
 * converted with the setting's message type. On any failure, Errored receives the best error text
 * available.
 */
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace DravaZo.Functions.Senders
{
    /// <summary>
    /// Calls a SOAP web service: posts the message as the SOAP 1.1 or 1.2 request of the setting's
    /// operation and keeps the reply as the activity's response.
    /// </summary>
    public class WebServiceSender : Sender
    {
        /// <summary>
        /// Used both to build new envelopes and, in IsEnvelope, to recognise a message that already
        /// is one.
        /// </summary>
        private const string soap11Namespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string soap12Namespace = "http://www.w3.org/2003/05/soap-envelope";
        /// <summary>
        /// Namespace of the wsse Security header that carries the user name token.
        /// </summary>
        private const string securityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        public WebServiceSender()
        {
        }

        public virtual Settings.Senders.IWebServiceSenderSetting Setting
        {
            // A null base setting gives null, which SendAndReturnResponse checks; a setting of any
            // other type makes this cast throw.
            get { return (Settings.Senders.IWebServiceSenderSetting)baseSetting; }
        }

        /// <summary>
        /// Nothing is prepared ahead; all the work happens per send.
        /// </summary>
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
        }

        protected override void FunctionSend(WorkflowInstance workflowInstance)
        {
            this.SendAndReturnResponse(workflowInstance);
        }

        /// <summary>
        /// Posts the request and stores the reply, as HttpSender does. A message that is not a whole
        /// SOAP envelope is sent as the body of one.
        /// </summary>
        protected void SendAndReturnResponse(WorkflowInstance workflowInstance)
        {
            // This check sits outside the try, so the exception reaches the caller instead of
            // Errored.
            if (Setting == null)
            {
                throw new System.NullReferenceException("Send connection setting must be provided,");
            }
            try
            {
                // With no message, null is logged, and the empty string sent becomes an envelope
                // with an empty Body.
                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Sent));

                // An explicit Action wins; an empty one falls back to the operation's action,
                // which may itself be null.
                string action = string.IsNullOrEmpty(Setting.Action) ? Setting.Operation?.Action : Setting.Action;
                string request = CreateRequest(workflowInstance.Message?.Text ?? "");
                string responseString = "";

                // The timeout is passed in milliseconds, so 30 seconds becomes 30000.
                using (var client = new DravaZo.Functions.WCF.WebClientSupportingCertificates(Setting.TimeoutSeconds * 1000, Setting.UseAuthenticationCertificate, Setting.AuthenticationCertificateThumbprint, Setting.PreAuthenticate))
                {
                    DravaZo.Functions.WCF.WebClientSupportingCertificates.SetWebClientProxy(client, Setting.UseProxy, Setting.ProxyAddress, Setting.ProxyUserName, Setting.ProxyPassword);
                    client.UseDefaultCredentials = Setting.UseDefaultCredentials;

                    // SOAP 1.1 names the action in its own header; SOAP 1.2 in the content type.
                    if (Setting.UseSoap12)
                    {
                        // For action "urn:Get" the header reads application/soap+xml;
                        // charset=utf-8; action="urn:Get", and with no action the action part is
                        // left out.
                        client.Headers.Add("Content-Type", "application/soap+xml; charset=utf-8" + (string.IsNullOrEmpty(action) ? "" : "; action=\"" + action + "\""));
                    }
                    else
                    {
                        client.Headers.Add("Content-Type", "text/xml; charset=utf-8");
                        // The quotes are always added, so a missing action is sent as "".
                        client.Headers.Add("SOAPAction", "\"" + action + "\"");
                    }

                    // Credentials travel either as HTTP credentials here or in the SOAP header
                    // built by CreateRequest, never both.
                    if (Setting.Authentication && !Setting.PassAuthenticationInSoapHeader)
                    {
                        client.Credentials = new System.Net.NetworkCredential(Setting.UserName, Setting.Password);
                    }

                    // This blocks until a reply or the timeout, and an error status surfaces as a
                    // WebException.
                    byte[] responsebytes = client.UploadData(Setting.Server, "POST", Encoding.UTF8.GetBytes(request));
                    Log.Instance.Debug($"Sent: {Environment.NewLine}{request}");

                    // Without waiting for a response, the reply is read but not kept.
                    if (!Setting.ResponseNotAvailable)
                    {
                        responseString = Encoding.UTF8.GetString(responsebytes);
                    }
                }

                Log.Instance.Debug($"Received: {Environment.NewLine}{responseString}");
                // When no response is expected, the empty string is what gets logged and stored.
                MessageLogger.Instance.AddMessage(new MessageEvent(responseString, workflowInstance, Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Response));
                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, Setting.Id, MessageLog.LogItemStatus.Completed));

                // Editor sending behaviours hand the reply to the workflow instance; ordinary
                // senders set it on the current activity instance.
                if (Setting is DravaZo.Functions.Settings.IEditorSendingBehaviourSetting)
                {
                    workflowInstance.SetReponseMessage(FunctionHelpers.GetFunctionMessage(responseString, Setting.MessageType, Setting.MessageTypeOptions));
                }
                else
                {
                    ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(responseString, Setting.MessageType, Setting.MessageTypeOptions);
                }
            }
            catch (WebException webException)
            {
                // A SOAP fault comes back as the body of an error response and is the best error text.
                string responsestring = "";
                // Response is null when no reply arrived, such as on a timeout or a refused
                // connection.
                if (webException.Response != null)
                {
                    responsestring = new StreamReader(webException.Response.GetResponseStream()).ReadToEnd();
                }
                // An empty body falls back to the exception message, plus the inner message if
                // present.
                if (responsestring == "")
                {
                    responsestring = webException.Message;
                    if (webException.InnerException != null)
                    {
                        responsestring = responsestring + ":\r\n" + webException.InnerException.Message;
                    }
                }
                Errored(workflowInstance, responsestring, webException);
            }
            catch (Exception ex)
            {
                this.Errored(workflowInstance, ex);
            }
        }

        /// <summary>
        /// Wraps the message in an envelope of the setting's SOAP version unless it is one, and adds the
        /// user name token when the credentials go in the SOAP header.
        /// </summary>
        private string CreateRequest(string message)
        {
            // The setting picks the version for a new envelope; an existing envelope's namespace
            // overrides it below.
            string soapNamespace = Setting.UseSoap12 ? soap12Namespace : soap11Namespace;
            var document = new XmlDocument();
            // IsEnvelope loads the message into this document, so on true it already holds the
            // request.
            if (IsEnvelope(message, document))
            {
                soapNamespace = document.DocumentElement.NamespaceURI;
            }
            else
            {
                // The message is inserted as raw XML, so a malformed fragment throws here and ends
                // up in Errored.
                document.LoadXml("<soap:Envelope xmlns:soap=\"" + soapNamespace + "\"><soap:Body>" + message + "</soap:Body></soap:Envelope>");
            }

            if (Setting.Authentication && Setting.PassAuthenticationInSoapHeader)
            {
                var namespaces = new XmlNamespaceManager(document.NameTable);
                // The prefix is bound only for this query, so an envelope using any prefix for the
                // SOAP namespace still matches.
                namespaces.AddNamespace("soap", soapNamespace);
                var header = document.SelectSingleNode("/soap:Envelope/soap:Header", namespaces);
                if (header == null)
                {
                    // The new Header reuses the envelope's prefix and goes first, ahead of Body.
                    header = document.CreateElement(document.DocumentElement.Prefix, "Header", soapNamespace);
                    document.DocumentElement.PrependChild(header);
                }
                var security = document.CreateDocumentFragment();
                // Escape turns characters such as & and < into entities, so "a&b" is sent as
                // a&amp;b.
                security.InnerXml = "<wsse:Security xmlns:wsse=\"" + securityNamespace + "\"><wsse:UsernameToken><wsse:Username>" + SecurityElement.Escape(Setting.UserName)
                    + "</wsse:Username><wsse:Password>" + SecurityElement.Escape(Setting.Password) + "</wsse:Password></wsse:UsernameToken></wsse:Security>";
                // The Security element goes after any header entries already present.
                header.AppendChild(security);
            }
            return document.OuterXml;
        }

        private static bool IsEnvelope(string message, XmlDocument document)
        {
            try
            {
                // Loading fills the caller's document as a side effect, which CreateRequest relies
                // on.
                document.LoadXml(message);
            }
            catch (XmlException)
            {
                return false;
            }
            // An Envelope element in any other namespace does not count, so it gets wrapped in a
            // new envelope.
            return document.DocumentElement.LocalName == "Envelope"
                && (document.DocumentElement.NamespaceURI == soap11Namespace || document.DocumentElement.NamespaceURI == soap12Namespace);
        }
    }
}
