/*
 * Listens on a TCP port and, on each FunctionGetNext call, reads one frame-delimited message from
 * a connection, logs it, adds it to the workflow instance and raises MessageReceived. Text read
 * past the end of one frame is kept in NextMessageText for the next call on the same connection,
 * and the Decoder keeps partial characters across reads. Unless ReturnNoResponse is set, the
 * workflow's response is framed and sent back, and the connection is closed unless
 * KeepConnectionOpen is set. FunctionPrepare must bind the listener first; cancelling or closing
 * closes the sockets, which ends a blocked Accept.
 */
using DravaZo.Functions.Settings.Receivers;
using DravaZo.GlobalVariables;
using DravaZo.Integrations;
using DravaZo.MessageLog;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DravaZo.Functions.Receivers;

public class MLLPReceiver : Receiver
{
    private Socket listener = null;
    private Socket handler = null;
    /// <summary>
    /// Characters received after the last frame end, already decoded; the next read on the same
    /// connection uses them first.
    /// </summary>
    private string NextMessageText = null;
    private Decoder decoder = null;
    public MLLPReceiver()
    {

    }

    public IMLLPReceiverSetting Setting => (IMLLPReceiverSetting)baseSetting;

    public override event MessageReceivedEventHandler MessageReceived;

    protected override void FunctionPrepare(WorkflowInstance workflowInstance)
    {
        NextMessageText = null;

        // Establish the local endpoint for the socket.  
        var hostAddress = Setting.Server;

        // Global variable placeholders are replaced first; a value that is not an IP literal is
        // resolved through DNS and its first address is used.
        if (!IPAddress.TryParse(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(hostAddress), out IPAddress ipAddress))
        {
            var ipHostInfo = Dns.Resolve(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(hostAddress));
            ipAddress = ipHostInfo.AddressList[0];
        }
        IPEndPoint localEP = new IPEndPoint(ipAddress, Setting.Port);

        try
        {
            // The listening socket is IPv4 only and allows a backlog of 10 pending connections.
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);

            listener.Bind(localEP);
            listener.Listen(10);
        }
        catch (SocketException ex)
        {
            // Address-in-use errors are recognised by their message text and rewrapped; all other
            // socket errors are rethrown unchanged.
            if (ex.Message.Contains("Only one usage of each socket address"))
            {
                throw new Exception("The TCP address/port for this workflow (" + localEP.ToString() + ") is already in use.  You probably have another workflow already running on this address.  Either stop the other workflow or change the address of this one before starting.", ex);
            }
            else
            {
                throw;
            }
        }
    }

    protected override void FunctionCanceled()
    {
        base.FunctionCanceled();

        // When connections are not kept open, each FunctionGetNext call already closes its own
        // connection, so only a kept connection is shut here.
        if (Setting.KeepConnectionOpen && (handler != null) && handler.IsBound && handler.Connected)
        {
            handler.Shutdown(SocketShutdown.Both);
            handler.Close();
            handler = null;
        }

        if (listener != null)
        {
            if (listener.IsBound)
            {
                // Closing the listener makes a blocked Accept throw, and FunctionGetNext treats
                // that as a cancel by the user.
                listener.Close();
            }
        }
    }

    protected override void FunctionClosed()
    {
        base.FunctionClosed();

        try
        {
            if (listener != null)
            {
                if (listener.IsBound)
                {
                    listener.Close();
                }
            }

            // A message that errored skipped the shutdown in FunctionGetNext, so its connection is
            // closed here.
            if (handler != null)
            {
                handler.Close();
                handler = null;
            }
        }
        catch (Exception ex)
        {
            // Any failure while closing is shown in a message box and is not rethrown.
            EnvironmentFunctions.Instance.MessageBoxShow("FIX ME! This shouldn't happened, and was caused by adding the close here.  is was only in the cancel before, but was required here to close the connection after an error." + ex.ToString(), "Error", MyMessageBoxButton.OK, MyMessageBoxImage.Hand);
        }
    }

    protected override void FunctionGetNext(WorkflowInstance workflowInstance)
    {
        // Every path that returns without a complete message sets Pending back to true, telling
        // the caller that nothing was delivered.
        Pending = false;

        try
        {
            byte[] bytes = new byte[1000];
            string text = null;
            // Start listening for connections.  
            Console.WriteLine("Waiting for a connection...");
            // A new connection is accepted, which blocks, unless a kept connection is still open
            // and can be reused. The decoder is renewed with each new connection so no partial
            // character carries over.
            if (!Setting.KeepConnectionOpen || (handler == null) || !handler.IsBound)
            {
                handler = listener.Accept();
                // What was read ahead belongs to the connection before.
                NextMessageText = null;
                decoder = Setting.MessageEncoding.GetDecoder();
            }

            text = NextMessageText;

            var socketConnected = true;
            var foundMessageEnd = false;

            if (text != null)
            {
                // Leftover text may already hold a whole frame, in which case no socket read
                // happens. Example: a two-character frame end at index 10 in 15 characters gives
                // 12 < 15, so characters 12 to 14 stay in NextMessageText and text keeps the first
                // 12.
                var frameEndIndex = text.IndexOf(new string(Setting.FrameEnd), StringComparison.Ordinal);
                if (frameEndIndex > -1)
                {
                    if (frameEndIndex + Setting.FrameEnd.Length < text.Length)
                    {
                        NextMessageText = text.Substring(frameEndIndex + Setting.FrameEnd.Length);
                        text = text.Substring(0, frameEndIndex + Setting.FrameEnd.Length);
                    }
                    else
                    {
                        NextMessageText = null;
                    }
                    foundMessageEnd = true;
                }
                else
                {
                    foundMessageEnd = false;
                }
            }

            while (foundMessageEnd == false)
            {
                bytes = new byte[1000];
                // Receive blocks until data arrives, and returns 0 once the peer has closed.
                int received = handler.Receive(bytes);

                if (received == 0)
                {
                    // The remote side closed the connection before a complete frame arrived.
                    try
                    {
                        handler.Shutdown(SocketShutdown.Both);
                    }
                    catch (SocketException)
                    {
                    }
                    handler.Close();
                    handler = null;
                    NextMessageText = null;

                    Pending = true;
                    return;
                }

                // The decoder keeps a character split between two reads until its last bytes come.
                var chars = new char[decoder.GetCharCount(bytes, 0, received)];
                decoder.GetChars(bytes, 0, received, chars, 0);
                text += new string(chars);

                // All data has been received.
                var index = text.IndexOf(new string(Setting.FrameEnd), StringComparison.Ordinal);
                // Same split as for leftover text; when the frame end is the last thing received,
                // nothing is carried over.
                if (index > -1)
                {
                    if (index + Setting.FrameEnd.Length < text.Length)
                    {
                        NextMessageText = text.Substring(index + Setting.FrameEnd.Length);
                        text = text.Substring(0, index + Setting.FrameEnd.Length);
                        break;
                    }
                    else
                    {
                        NextMessageText = null;
                    }
                    break;
                }

                // We don't want To Block with 'Available'. Sometimes handler.Available returns 0 even when Pending=true.
                // So checking pending is furthur verified by checking handler.Connected.
                // If we dont want to keep the connection open the poll returns true and the socket is connected.
                if (Setting.KeepConnectionOpen)
                {
                    try
                    {
                        if (handler != null)
                        {
                            // Poll returns true when data is readable or the peer has closed;
                            // together with Available being 0, that means closed, so the
                            // connection is treated as lost.
                            socketConnected = handler.Poll(1, SelectMode.SelectRead) == false || handler.Available != 0;
                        }
                        else
                        {
                            socketConnected = false;
                        }
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        socketConnected = false;
                    }
                    if (!socketConnected)
                    {
                        if (handler != null)
                        {
                            handler.Shutdown(SocketShutdown.Both);
                            handler.Close();
                            handler = null;
                        }

                        Pending = true;
                        return;
                    }
                }
            }

            // TrimStart and TrimEnd remove every leading and trailing character that appears in
            // FrameStart or FrameEnd, not only one exact frame sequence.
            text = TryToRemoveFrames(text);

            MessageLogger.Instance.AddMessage(new MessageEvent(text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));

            Console.WriteLine("Text received : {0}", text);

            // The message is disposed after the event handlers return, so they have to finish
            // using it inside MessageReceived.
            using (IMessage message = FunctionHelpers.GetFunctionMessage(text, Setting.MessageType, Setting.MessageTypeOptions))
            {
                workflowInstance.AddActivity(message, Setting.Id);

                if (MessageReceived != null)
                {
                    MessageReceived(this, ref workflowInstance);
                }
            }

            if (!Setting.ReturnNoResponse && (handler != null))
            {
                // A null response is sent as an empty framed message.
                string responseText = workflowInstance.ResponseMessage == null ? "" : workflowInstance.ResponseMessage.Text;
                // Echo the data back to the client.  
                byte[] msg = Setting.MessageEncoding.GetBytes(responseText);
                msg = MLLPHelpers.WrapInFrame(msg, Setting);

                MessageLogger.Instance.AddMessage(new MessageEvent(responseText, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));

                handler.Send(msg);
            }

            if (!Setting.KeepConnectionOpen)
            {
                // handler is not set to null here; the next call accepts a new connection anyway
                // because KeepConnectionOpen is false.
                if (handler != null)
                {
                    handler.Shutdown(SocketShutdown.Both);
                    handler.Close();
                }
            }
        }
        catch (System.InvalidOperationException ex)
        {
            Errored(workflowInstance, "Cannot start receiving on " + Setting.Details + " because another process is already listening on that port.", ex);
        }
        catch (SocketException ex)
        {
            if (ex.ErrorCode == 10004)//10004 Socket closed forcabily by user!
            {
                // Finished tells the caller to stop calling; other socket errors go to Errored.
                Finished = true;
                Log.Instance.Info("Receive canceled by user");
            }
            else
            {
                Log.Instance.Error(ex.Message);
                Errored(workflowInstance, ex);
            }
        }
    }

    private string TryToRemoveFrames(string partialMessage)
    {
        partialMessage = partialMessage.TrimStart(Setting.FrameStart);
        partialMessage = partialMessage.TrimEnd(Setting.FrameEnd);
        return partialMessage;
    }

    /// <summary>
    /// Strips the frame end and reports success in reportText when the text ends with it; otherwise
    /// it returns the text as is and reports the codes of its last two characters. A text shorter
    /// than FrameEnd is returned untouched, and reportText is left as it was.
    /// </summary>
    private string TryToRemoveFrames(string partialMessage, ref string reportText)
    {
        if (partialMessage.Length > Setting.FrameEnd.GetUpperBound(0))
        {
            if (partialMessage.EndsWith(new string(Setting.FrameEnd), StringComparison.Ordinal))
            {
                reportText = "Message Succeded";
                return partialMessage.TrimEnd(Setting.FrameEnd);
            }
            else
            {
                reportText = "Couldn't find the end of the message." + System.Environment.NewLine + "It should have ended with " + Setting.FrameEnd + ", but instead was " + (CharArrayToAsciiString(partialMessage.Substring(partialMessage.Length - 2).ToCharArray())) + "." + System.Environment.NewLine + "The final chars on this message have not been removed.  Please fix the source or" + System.Environment.NewLine + "match the encoding to provide a complete message.";
                return partialMessage;
            }
        }
        return partialMessage;
    }

    /// <summary>
    /// Lists the character codes separated by commas, for example "AB" gives "65,66".
    /// </summary>
    private string CharArrayToAsciiString(char[] chars)
    {
        string output = "";

        foreach (var item in chars)
        {
            output += ((int)item) + ",";
        }

        return output.TrimEnd(",".ToCharArray());
    }
}
