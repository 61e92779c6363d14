/*
 * Sends the current message over HTTP with a certificate-capable web client and stores the reply
 * as the activity's response message. SendAndReturnResponse picks the text encoding, sets timeout,
 * proxy, credentials and headers, then uses OpenRead for GET and UploadData with the mapped verb
 * for POST, PUT and DELETE. Binary replies are Base64-encoded and text replies decoded. After a
 * successful call it raises a one-time notification if the certificate validator recorded a change
 * for the URL. A WebException is turned into error text, taken from the server's reply body where
 * there is one; other exceptions go straight to Errored.
 */
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace DravaZo.Functions.Senders
{
    /// <summary>
    /// Summary description for HttpSender.
    /// </summary>
    public class HttpSender : Sender
    {
        /// <summary>
        /// Use the constructor to link your function's Settings.
        /// </summary>
        public HttpSender()
        {


        }

        /// <summary>
        /// Refers to the settings shared between the editors and the workflow.
        /// It is an instance of ISender which has mandatory properties which are needed in the Editor.
        /// </summary>
        public virtual Settings.Senders.IHttpSenderSetting Setting
        {
            // The cast yields null when baseSetting is null, which SendAndReturnResponse checks
            // for; a setting of another type makes the cast throw InvalidCastException.
            get { return (Settings.Senders.IHttpSenderSetting)baseSetting; }
        }

        #region implement abstract members of DravaZo.Functions.Sender

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {

        }   /// <summary>
            /// Implementation of DravaZo.Functions.Sender
            /// </summary>
        protected override void FunctionClosed()
        {
            base.FunctionClosed();
        }
        /// <summary>
        /// Implementation of DravaZo.Functions.Sender
        /// </summary>
        /// <param name="workflowInstance"></param>
        protected override void FunctionSend(WorkflowInstance workflowInstance)
        {
            this.SendAndReturnResponse(workflowInstance);
        }

        #endregion

        /// <summary>
        /// This method is the same as Send(), except it returns the response from the receiving server.
        /// </summary>
        /// <param name="workflowInstance"></param>
        protected void SendAndReturnResponse(WorkflowInstance workflowInstance)
        {
            if (Setting == null)
            {
                throw new System.NullReferenceException("Send connection setting must be provided,");
            }
            try
            {
                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Sent));
                string responseString = "";
                
                Log.Instance.Debug($"Sent: {Environment.NewLine}{workflowInstance.Message?.Text}");
                Log.Instance.Debug($"Received: {Environment.NewLine}{responseString}");

                MessageLogger.Instance.AddMessage(new MessageEvent(responseString, workflowInstance, Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Response));
                
                // Turns the message into request bytes and, for POST, PUT and DELETE, decodes a
                // text reply; it is UTF-8 unless the setting names another encoding.
                Encoding messageEncoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(Setting.Encoding))
                {
                    messageEncoding = Encoding.GetEncoding(Setting.Encoding);
                    if (messageEncoding == null)
                    {
                        messageEncoding = Encoding.UTF8;
                    }
                }

                // TimeoutSeconds is converted to milliseconds, so 30 becomes 30000; the client is
                // disposed at the end of the using block.
                using (var client = new DravaZo.Functions.WCF.WebClientSupportingCertificates(Setting.TimeoutSeconds * 1000, Setting.UseAuthenticationCertificate, Setting.AuthenticationCertificateThumbprint, Setting.PreAuthenticate))
                {
                    DravaZo.Functions.WCF.WebClientSupportingCertificates.SetWebClientProxy(client, Setting.UseProxy, Setting.ProxyAddress, Setting.ProxyUserName, Setting.ProxyPassword);

                    client.UseDefaultCredentials = Setting.UseDefaultCredentials;
                    // Content-Type comes from the setting and is added before the custom headers.
                    client.Headers.Add("Content-Type", Setting.ContentType);
                    if (Setting.Headers != null)
                    {
                        // Header entries reuse the database parameter type: the name is used as
                        // written, the value is resolved from the workflow, and entries with a
                        // blank name are skipped.
                        foreach (DatabaseSettingParameter parameter in Setting.Headers)
                        {
                            string headername = parameter.Name;
                            string headervalue = Settings.TransformerAction.GetTheValue(workflowInstance, parameter.Value, parameter.FromSetting, parameter.FromDirection, parameter.FromNamespaces);
                            if (!string.IsNullOrWhiteSpace(headername))
                            {
                                client.Headers.Add(headername, headervalue);
                            }
                        }
                    }
                    string sending = "";
                    byte[] payload = null;

                    // GET sends no body; other verbs send the message text, or an empty array when
                    // the message is null, so UploadData always gets a body.
                    if (Setting.Method != HttpMethods.GET)
                    {
                        sending = workflowInstance.Message?.Text;
                        if (sending != null)
                            payload = messageEncoding.GetBytes(sending);
                        else
                            payload = new byte[] { };
                    }

                    // Only when Authentication is on are the user name and password attached as a
                    // NetworkCredential.
                    if (Setting.Authentication)
                    {
                        client.Credentials = new System.Net.NetworkCredential(Setting.UserName, Setting.Password);
                    }

                    string method = "";
                    // Maps the enum to the verb string that UploadData takes; GET is listed too,
                    // but its request goes through OpenRead instead.
                    switch (Setting.Method)
                    {
                        case HttpMethods.POST:
                            method = "POST";
                            break;
                        case HttpMethods.GET:
                            method = "GET";
                            break;
                        case HttpMethods.PUT:
                            method = "PUT";
                            break;
                        case HttpMethods.DELETE:
                            method = "DELETE";
                            break;
                    }

                    string response = "";
                    if (Setting.Method == HttpMethods.GET)
                    {
                        // The server address is resolved from the workflow at the moment of the
                        // call.
                        using (var stream = client.OpenRead(Setting.ServerRuntimeValue(workflowInstance)))
                        {
                            if (Setting.MessageType == MessageTypes.Binary)
                            {
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    stream.CopyTo(memoryStream);
                                    // Binary bodies are Base64-encoded so they can be held as
                                    // message text.
                                    response = Convert.ToBase64String(memoryStream.ToArray());
                                }
                            }
                            else
                            {
                                // A GET text reply is decoded by StreamReader's own encoding
                                // detection rather than by messageEncoding.
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    response = reader.ReadToEnd();
                                }
                            }
                        }
                    }
                    else
                    {
                        byte[] responsebytes = client.UploadData(Setting.ServerRuntimeValue(workflowInstance), method, payload);
                        if (Setting.MessageType == MessageTypes.Binary)
                        {
                            response = Convert.ToBase64String(responsebytes);
                        }
                        else
                        {
                            response = messageEncoding.GetString(responsebytes);
                        }
                    }
                    Log.Instance.Debug($"Sent: {Environment.NewLine}{sending}");

                    // With ResponseNotAvailable the reply is still received but discarded, so
                    // responseString stays empty and so does the response message.
                    if (!Setting.ResponseNotAvailable)
                    {
                        responseString = response;
                    }

                }

                Log.Instance.Debug($"Received: {Environment.NewLine}{responseString}");

                MessageLogger.Instance.AddMessage(new MessageEvent(responseString, workflowInstance, Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Response));


                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, Setting.Id, MessageLog.LogItemStatus.Completed));

                // Sends started from the editor set the response through the workflow instance;
                // otherwise it goes onto the current activity instance, where later activities
                // read it.
                if (Setting is DravaZo.Functions.Settings.IEditorSendingBehaviourSetting)
                {
                    workflowInstance.SetReponseMessage(FunctionHelpers.GetFunctionMessage(responseString, Setting.MessageType, Setting.MessageTypeOptions));
                }
                else
                {
                    ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(responseString, Setting.MessageType, Setting.MessageTypeOptions);
                }

                // The check without the lock comes first so the lock is taken only when an entry
                // for this URL exists; the repeated check inside it means the notification is
                // raised and the entry removed only by the thread that still finds it.
                if (DravaZo.Functions.WCF.CertificateValidator.UrlCertificateMessages.ContainsKey(Setting.ServerRuntimeValue(workflowInstance)))
                {
                    lock (DravaZo.Functions.WCF.CertificateValidator.UrlCertificateMessages)
                    {
                        if (DravaZo.Functions.WCF.CertificateValidator.UrlCertificateMessages.ContainsKey(Setting.ServerRuntimeValue(workflowInstance)))
                        {
                            // The entry is removed right after notifying, so each recorded
                            // certificate change produces one notification.
                            Notifications.NotificationsManager.Instance.CreateNotification("The SSL Certificate at the HTTPS destination '" + Setting.ServerRuntimeValue(workflowInstance) + "' has been updated or changed.", workflowInstance.Id, false, "SSLUnpinned");
                            DravaZo.Functions.WCF.CertificateValidator.UrlCertificateMessages.Remove(Setting.ServerRuntimeValue(workflowInstance));
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                string responsestring = "";
                if (webException.Response != null)
                {
                    // When the server sent an error body, such as an error page, that body becomes
                    // the error text.
                    responsestring = new StreamReader(webException.Response.GetResponseStream()).ReadToEnd();
                }
                // Without a body the error text is the exception message, plus the inner
                // exception's message on a new line when present.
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
    }
}
