/*
 * Receives messages through a SOAP web service hosted in WCF and feeds them into the workflow.
 * FunctionPrepare registers the URL and builds a ServiceHost around one shared
 * WebServiceReceiverService object, with SOAP 1.1 or 1.2 bindings, optional SSL and optional
 * user-name authentication, and then opens it. The service object and this receiver coordinate
 * through its Status. A call sets receivedMessage and waits, and the polled FunctionGetNext runs
 * the workflow through MessageReceived and returns the response by setting responded.
 * FunctionClosed closes the host.
 */
using DravaZo.Http;
using DravaZo.MessageLog;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace DravaZo.Functions.Receivers
{
    public class WebServiceReceiver : Receiver 
    {
        /// <summary>
        /// Created and opened by FunctionPrepare, and closed by FunctionClosed.
        /// </summary>
        private ServiceHost host;
        /// <summary>
        /// The single object that every incoming call reaches. FunctionGetNext reads its inbound
        /// message and writes the response back into it.
        /// </summary>
        private WebServiceReceiverService webServiceReceiverService;

        public WebServiceReceiver()
        {
        }

        public Settings.Receivers.IWebServiceReceiverSetting Setting
        {
            get
            {
                return baseSetting as Settings.Receivers.IWebServiceReceiverSetting;
            }
        }

        public override event MessageReceivedEventHandler MessageReceived;

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            //register the url you are going to host on.
            if (Setting.UseDefaultSSLCertificate)
            {
                // Setting.GetURL(true) is registered so it can be opened without elevation, using
                // either the default certificate or the configured thumbprint.
                HttpHelpers.EnableUrlToBeOpenedWithoutElevation(Setting.GetURL(true), HttpHelpers.AssemblyGuid);
            }
            else
            {
                HttpHelpers.EnableUrlToBeOpenedWithoutElevation(Setting.GetURL(true), HttpHelpers.AssemblyGuid, Setting.CertificateThumbPrint);
            }

            webServiceReceiverService = new Functions.Receivers.WebServiceReceiverService();

            //http stuff - slightly different depending on https/http
            string machineName = System.Environment.MachineName;
            Uri baseAddress = new Uri(Setting.GetURL());
            Uri baseLocalHostAddress = new Uri($"http://{machineName}:{Setting.LocalHostEndpointPort}/{Setting.ServiceName}");

            host = null;
            ServiceMetadataBehavior smb = new ServiceMetadataBehavior();

            if (Setting.IncludeHttpLocalHostEndpoint)
            {
                // Passing the service object rather than its type makes WCF send every call to
                // that one instance.
                host = new ServiceHost(webServiceReceiverService, new Uri[] { baseAddress, baseLocalHostAddress });

                //add basic endpoint for non soap 1.2 only over http
                host.AddServiceEndpoint(typeof(IWebServiceReceiverService), new BasicHttpBinding(), baseLocalHostAddress);
            }
            else
            {
                host = new ServiceHost(webServiceReceiverService, new Uri[] { baseAddress });
            }

            WSHttpBinding ws12Binding = new WSHttpBinding();
            BasicHttpBinding soap11Binding = new BasicHttpBinding();

            // Security is configured only when UseSsl is on. SOAP 1.2 uses WSHttpBinding and SOAP
            // 1.1 uses BasicHttpBinding, each with transport security. When Authentication is on,
            // each also adds user-name message credentials checked by CustomUserNameValidator.
            // Without SSL, both bindings keep their default settings.
            if (Setting.UseSsl)
            {
                //binding
                if (Setting.UseSoap12)
                {
                    if (Setting.Authentication)
                    {
                        ws12Binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
                        // No client credential is asked for at the transport level; the caller is
                        // identified by the user name carried in the message.
                        ws12Binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                        ws12Binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;

                        var credentials = new ServiceCredentials();
                        credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new CustomUserNameValidator(Setting.AuthenticationUserName, Setting.AuthenticationPassword);
                        // Custom mode makes WCF call the supplied validator instead of checking
                        // Windows accounts.
                        credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
                        host.Description.Behaviors.Add(credentials);
                    }
                    else
                    {
                        ws12Binding.Security.Mode = SecurityMode.Transport;
                        ws12Binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                    }
                }
                else
                {
                    if (Setting.Authentication)
                    {
                        soap11Binding.Security.Mode = BasicHttpSecurityMode.TransportWithMessageCredential;
                        soap11Binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                        soap11Binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;

                        var credentials = new ServiceCredentials();
                        credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new CustomUserNameValidator(Setting.AuthenticationUserName, Setting.AuthenticationPassword);
                        credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
                        host.Description.Behaviors.Add(credentials);
                    }
                    else
                    {
                        soap11Binding.Security.Mode = BasicHttpSecurityMode.Transport;
                        soap11Binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                    }
                }

                // Metadata is published over the same scheme as the service: https with SSL, http
                // without it.
                smb.HttpsGetEnabled = true;
            }
            else
            {
                smb.HttpGetEnabled = true;
            }

            host.Description.Behaviors.Add(smb);

            // When IncludeHttpLocalHostEndpoint is on and SOAP 1.2 is off, two endpoints share the
            // local host address: the plain BasicHttpBinding added earlier and soap11Binding added
            // here.
            if (!Setting.UseSoap12)
            {
                host.AddServiceEndpoint(typeof(IWebServiceReceiverService), soap11Binding, baseAddress);
                if (Setting.IncludeHttpLocalHostEndpoint) host.AddServiceEndpoint(typeof(IWebServiceReceiverService), soap11Binding, baseLocalHostAddress);
            }
            else
            {
                host.AddServiceEndpoint(typeof(IWebServiceReceiverService), ws12Binding, baseAddress);
                if (Setting.IncludeHttpLocalHostEndpoint) host.AddServiceEndpoint(typeof(IWebServiceReceiverService), ws12Binding, baseLocalHostAddress);
            }

            //all calls to a "single" instance of the workflow will call the same listener if more channels are added
            host.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;

            

            try
            {
                // Two common address failures are rethrown with guidance text and keep the
                // original as the inner exception; any other failure propagates unchanged.
                host.Open();
            }
            catch (System.ServiceModel.AddressAccessDeniedException e)
            {
                throw new Exception("You need to either run as admininstrator or register this address by editing the workflow and clicking 'Register' at address registration?\r\n\r\n" + e.Message, e);
            }
            catch (System.ServiceModel.AddressAlreadyInUseException e)
            {
                throw new Exception("To see what app currently bound to the port run 'netsh http show urlacl'\r\n\r\nTo remove a port binding run 'netsh http delete urlacl url=urlcurrentlyregisteredtoport'\r\n\r\n" + e.Message, e);
            }
      
        }

        protected override void FunctionCanceled()
        {
            base.FunctionCanceled();
        }

        protected override void FunctionClosed()
        {
            base.FunctionClosed();
            host.Close();
        }

        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            try
            {
                // This method is polled. Until a call has arrived, the receiver reports Pending
                // and returns, so the caller tries again later.
                if (webServiceReceiverService.Status != WebServiceReceiverService.WebServiceReceiverServiceStatus.receivedMessage)
                {
                    Pending = true;
                    return;
                }
                else
                {
                    Pending = false;
                }

                // The inbound text is logged as received before it is parsed into a message.
                MessageLogger.Instance.AddMessage(new MessageEvent(webServiceReceiverService.InboundMessage, workflowInstance, Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Received));

                // The function message is disposed when this block ends, which is after the
                // MessageReceived handlers have run.
                using (var receivedMessage = FunctionHelpers.GetFunctionMessage(webServiceReceiverService.InboundMessage, Setting.MessageType, Setting.MessageTypeOptions))
                {
                    workflowInstance.AddActivity(receivedMessage, Setting.Id);
                    
                    if (MessageReceived != null)
                    {
                        // Handlers run synchronously and get the workflow instance by reference,
                        // so whatever ResponseMessage they leave is what gets sent back below.
                        MessageReceived(this, ref workflowInstance);
                    }
                }

                // With ReturnNoResponse on, Status is never set to responded, and the waiting
                // SendMessage call returns an empty string after its two-minute limit.
                if (!Setting.ReturnNoResponse)
                {
                    // A null response is sent back as an empty string.
                    var responseMessageText = workflowInstance.ResponseMessage == null ? "" : workflowInstance.ResponseMessage.Text;
                    
                    MessageLogger.Instance.AddMessage(new MessageEvent(responseMessageText, workflowInstance, Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Response));

                    webServiceReceiverService.OutboundMessage = responseMessageText;
                    // Setting responded releases the SendMessage call that is spinning in the
                    // service object.
                    webServiceReceiverService.Status = WebServiceReceiverService.WebServiceReceiverServiceStatus.responded;
                }
            }
            catch (Exception ex)
            {
                Errored(workflowInstance, ex.Message, ex);
            }
        }
    }
}
