/*
 * Sends each message over TCP inside the start and end frames set in the setting, and can wait for
 * a framed reply that becomes the activity's response. The client field is shared by all three
 * hooks: with KeepConnectionOpen it is opened once in FunctionPrepare, reused by every send and
 * closed in FunctionClosed; otherwise each send opens and closes its own. SendAndReturnResponse
 * encodes and frames the text, writes it, sets the read timeout, then reads either until the
 * server closes the stream or only up to the first end frame, depending on a global setting. Read
 * timeouts and other IO failures are reported as an incomplete reply.
 */
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace DravaZo.Functions.Senders
{
    /// <summary>
    /// Summary description for MLLPSender. This is send HL7 over HL7's agreed TCP standard, or more specifically, HL7's MLLP standard.
    /// </summary>
    public class MLLPSender : Sender
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MLLPSender()
        {
        }

        public virtual Settings.Senders.IMLLPSenderSetting Setting
        {
            get { return (Settings.Senders.IMLLPSenderSetting)baseSetting; }
        }

        /// <summary>
        /// Null until FunctionPrepare or a send opens a connection.
        /// </summary>
        private TcpClient client;
        /// <summary>
        /// Rather creating this on every message, we could keep the connection alive between sends, which should speed up sending really fast.
        /// </summary>
        /// <param name="workflowInstance"></param>
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            if (Setting.KeepConnectionOpen)
            {
                // The connection is made here, before any message, and each later send reuses it.
                this.client = new TcpClient(Setting.Server, Setting.Port);
            }

        }
        /// <summary>
        /// Implementation of DravaZo.Functions.Sender
        /// </summary>
        protected override void FunctionClosed()
        {
            base.FunctionClosed();
            // Only the kept-open connection is closed here; per-send connections are closed by the
            // send itself.
            if (Setting.KeepConnectionOpen)
            {
                if (this.client != null)
                {
                    client.Close();
                }
            }
        }

        /// <summary>
        /// Implementation of DravaZo.Functions.Sender
        /// </summary>
        /// <param name="workflowInstance"></param>
        protected override void FunctionSend(WorkflowInstance workflowInstance)
        {
            this.SendAndReturnResponse(workflowInstance);
        }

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
                // Without a kept connection a fresh TcpClient is made for this message and
                // replaces the field.
                if (!Setting.KeepConnectionOpen)
                {
                    try
                    {
                        client = new TcpClient(Setting.Server, Setting.Port);
                    }
                    catch (SocketException socketException)
                    {
                        // Error code 10048 gets an explanatory message and the method returns
                        // without sending; any other socket error is rethrown to the outer
                        // SocketException handler.
                        if (socketException.ErrorCode == 10048)
                        {
                            Errored("You have exceeded the number of simultaneous TCP connection sockets allowed by the operating system.\r\n\r\nTo Fix:\r\n- Set the TCP Receiver to NOT \"Keep TCP Connections open between messages\"\r\n\r\nor \r\n- Set the TCP Sender to keep them open.\r\n\r\nor \r\n- Don't send so fast.\r\n\r\nThis happens if you send more that 16000 messages in two minutes while keeping the connections open on the server and creating a new connection each time on the client.  \r\nSee https://tutorials.example/InAppTutorials/TCPKeepingConnectionOpen.html for details. ", socketException);

                            return;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                // Turns the outgoing message into bytes; it is UTF-8 unless the setting names
                // another encoding.
                Encoding messageEncoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(Setting.Encoding))
                {
                    messageEncoding = Encoding.GetEncoding(Setting.Encoding);
                    if (messageEncoding == null)
                    {
                        messageEncoding = Encoding.UTF8;
                    }
                }

                // A global setting can trim leading and trailing whitespace before encoding; a
                // null message is sent as an empty frame.
                string message = Workflow.Properties.Settings.Default.TrimMessageBeforeSending ? workflowInstance.Message?.Text?.Trim() : workflowInstance.Message?.Text;
                Byte[] messageArray;
                if (message != null)
                    messageArray = messageEncoding.GetBytes(message);
                else
                    messageArray = new byte[] { };

                // MLLPHelpers.WrapInFrame builds the bytes to send from the encoded message and
                // the setting's frame characters.
                byte[] messageFramed = MLLPHelpers.WrapInFrame(messageArray, Setting);
                // Without a client the method returns after only the first log entry, with no
                // completion logged and no response set.
                if (this.client == null)
                { 
                    return;
                }
                NetworkStream stream = this.client.GetStream();


                stream.Write(messageFramed, 0, messageFramed.Length);

                // The default setting below is used only when the sender has no timeout of its own.
                // If parsing fails, int.TryParse sets it to 0.
                int timeout = Setting.TimeoutSeconds * 1000;
                // Example: TimeoutSeconds 10 gives a 10000 ms read timeout, while 0 falls back to
                // the global default for editor or workflow sends. When a read times out
                // NetworkStream throws IOException, which ends in the "did not respond" error
                // below.
                if (timeout > 0)
                {
                    stream.ReadTimeout = timeout;
                }
                else if (Setting is Settings.IEditorSendingBehaviourSetting)
                {
                    int.TryParse(Workflow.Properties.Settings.Default.DefaultEditorTCPSendTimeout, out timeout);
                    stream.ReadTimeout = timeout;
                }
                else
                {
                    int.TryParse(Workflow.Properties.Settings.Default.DefaultTCPSendTimeout, out timeout);
                    stream.ReadTimeout = timeout;
                }
                Log.Instance.Debug($"Sent: {Environment.NewLine}{workflowInstance.Message?.Text}");

                string responseMessage = string.Empty;
                if (Setting.WaitForResponse)
                {
                    int bytes;
                    // The response is read in 25-byte chunks and appended as text. The decoder keeps
                    // a character split between two chunks until its last bytes come.
                    messageArray = new byte[25];
                    // Replies are decoded with Setting.MessageEncoding, which is separate from
                    // messageEncoding used to encode the outgoing message.
                    Decoder decoder = Setting.MessageEncoding.GetDecoder();
                    char[] chars;
                    // Get the first record
                    if (Workflow.Properties.Settings.Default.HL7SenderAllowMultiMessageResponse)
                    {
                        // In this mode reading ends only when the server closes the stream or a
                        // read times out; every frame start is then removed and every frame end
                        // becomes \r, so <S>A<E><S>B<E> turns into A\rB\r.
                        while ((bytes = stream.Read(messageArray, 0, messageArray.Length)) != 0)
                        {
                            // Translate data bytes to a string.
                            chars = new char[decoder.GetCharCount(messageArray, 0, bytes)];
                            decoder.GetChars(messageArray, 0, bytes, chars, 0);
                            responseMessage = responseMessage + new string(chars);
                        }
                        responseMessage = responseMessage.Replace(new string(Setting.FrameStart), "").Replace(new string(Setting.FrameEnd), "\r");

                    }
                    else
                    {
                        bool foundDataToRead = false;
                        // Keep reading until the end of first record
                        while ((bytes = stream.Read(messageArray, 0, messageArray.Length)) != 0)
                        {
                            // Translate data bytes to a string.
                            chars = new char[decoder.GetCharCount(messageArray, 0, bytes)];
                            decoder.GetChars(messageArray, 0, bytes, chars, 0);
                            responseMessage = responseMessage + new string(chars);
                            // The first frame start found cuts off everything before and including
                            // it; foundDataToRead makes sure this happens only once.
                            int start = MLLPHelpers.GetFrameIndex(responseMessage, 0, Setting.FrameStart);
                            if (start >= 0 && foundDataToRead == false)
                            {
                                responseMessage = responseMessage.Substring(start + Setting.FrameStart.Length);
                                foundDataToRead = true;
                            }

                            // The end frame is sought in the gathered text after every chunk, so
                            // reading stops in the chunk that holds it and bytes after it are
                            // dropped. Example: chunks "<S>MSA|AA" and "|1<E>\r" give "MSA|AA|1".
                            int end = MLLPHelpers.GetFrameIndex(responseMessage, 0, Setting.FrameEnd);
                            if (end >= 0)
                            {
                                responseMessage = responseMessage.Substring(0, end); // removes everything after framEnd including frameEnd
                                break;
                            }
                        }
                    }
                    Log.Instance.Debug($"Received: {Environment.NewLine}{responseMessage}");

                    MessageLogger.Instance.AddMessage(new MessageEvent(responseMessage, workflowInstance, Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Response));

                    // Only when a reply is required does an empty or whitespace reply, including a
                    // connection closed before anything was read, count as an error.
                    if (Setting.WaitForResponse && Setting.UseResponse && string.IsNullOrWhiteSpace(responseMessage))
                    {
                        Errored(workflowInstance, "The server responded with an empty message or closed the connection without responding. This activity is configured to require a valid response.");
                    }
                }

                // A per-send connection is closed after the reply, or right after writing when no
                // reply is awaited.
                if (!Setting.KeepConnectionOpen)
                {
                    client.Close();
                }

                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, Setting.Id, MessageLog.LogItemStatus.Completed));
                // Editor sends hand the reply to the workflow instance; other sends put it on the
                // current activity instance, with an empty string when no reply was awaited.
                if (Setting is DravaZo.Functions.Settings.IEditorSendingBehaviourSetting)
                {
                    workflowInstance.SetReponseMessage(FunctionHelpers.GetFunctionMessage(responseMessage, Setting.MessageType, Setting.MessageTypeOptions));
                }
                else
                {
                    ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(responseMessage, Setting.MessageType, Setting.MessageTypeOptions);
                }

            }
            catch (System.IO.IOException ioex)
            {
                Errored(workflowInstance, "The server did not respond with a complete message", ioex);
            }
            catch (ArgumentNullException ex)
            {
                this.Errored(workflowInstance, ex);
            }
            catch (SocketException socketException)
            {
                this.Errored(workflowInstance, socketException);
            }
        }


    }
}
