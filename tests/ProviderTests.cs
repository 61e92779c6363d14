/*
 * Runs whole workflows in process and checks their replies. A web-service sender calls a
 * web-service receiver started by its own SendReceiveManager. A code sender and a code transformer
 * run C# scripts that read and set workflow variables. The editor sends HL7 over MLLP to a local
 * peer that acknowledges each message. Every test installs fresh settings by replacing
 * SystemSettings.Instance.FunctionSettings, and workflows are driven through InjectMessage or the
 * editor's sending calls. The Adt template takes the control id through string.Format, and the
 * peer and the assertions read it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.EditorSendingBehaviours;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings.SourceProviders;
using Xunit;

namespace DravaZo.Tests
{
    using FunctionSettings = DravaZo.Functions.FunctionSettings;

    /// <summary>
    /// The web-service and code senders, the code transformer, and sending from the editor through
    /// a source provider and the editor sending behaviours.
    /// </summary>
    public class ProviderTests
    {
        /// <summary>
        /// {0} fills MSH-10, the control id; the peer answers AR when it is 2 and AA otherwise.
        /// </summary>
        private const string Adt = "MSH|^~\\&|A|B|C|D|20240101||ADT^A01|{0}|P|2.5.1\rPID|1||123||Smith^John\r";

        public ProviderTests()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
        }

        /// <summary>
        /// An MLLP receiver whose reply is the reply of the given activity; the messages are
        /// injected, so it opens no port.
        /// </summary>
        private static MLLPReceiverSetting CreateWorkflow(ISenderSetting activity, params ISetting[] others)
        {
            // The receiver names its activity by id in Activities, and the sender itself goes into
            // SenderSettings, so both ends of the link are in the installed settings.
            var receiver = new MLLPReceiverSetting { Name = "In", MessageType = MessageTypes.HL7V2, ReturnResponseFromActivity = true, ReturnResponseFromActivityId = activity.Id };
            receiver.Activities.Add(activity.Id);
            var functionSettings = new FunctionSettings();
            functionSettings.ReceiverSettings.Add(receiver);
            functionSettings.SenderSettings.Add(activity);
            // Replacing the global settings drops any workflow installed by an earlier test. The
            // extra settings are added afterwards, each into the collection that
            // GetSettingsCollection picks for it.
            SystemSettings.Instance.FunctionSettings = functionSettings;
            foreach (var setting in others)
            {
                FunctionHelpers.GetSettingsCollection(setting).Add(setting);
            }
            return receiver;
        }

        /// <summary>
        /// The editor's function settings with the given settings in them, and a manager that sends
        /// through them as the editor does.
        /// </summary>
        private static SendReceiveManager CreateEditorSending(params ISetting[] settings)
        {
            SystemSettings.Instance.FunctionSettings = new FunctionSettings();
            foreach (var setting in settings)
            {
                FunctionHelpers.GetSettingsCollection(setting).Add(setting);
            }
            // The manager is created only after the settings are installed, so it sends through
            // them.
            return new SendReceiveManager();
        }

        /// <summary>
        /// The sender posts a fixed SOAP body to the service, on a free port, by machine name. The
        /// service's reply template inserts the incoming message Hello, so the SendMessageResult
        /// element should read echo: Hello.
        /// </summary>
        [Fact]
        public void WebServiceSenderCallsTheWebServiceReceiverAndKeepsItsReply()
        {
            int port = TestHost.FreePort();
            var sender = new WebServiceSenderSetting
            {
                Name = "Call",
                Server = $"http://{Environment.MachineName}:{port}/DravaZoTests",
                Action = "http://DravaZo/WebServiceReceiver/IWebServiceReceiverService/SendMessage",
                MessageType = MessageTypes.XML,
                MessageTemplate = "<SendMessage xmlns=\"http://DravaZo/WebServiceReceiver\"><message>Hello</message></SendMessage>",
            };
            var service = new WebServiceReceiverSetting { Name = "Service", Port = port, ServiceName = "DravaZoTests", MessageType = MessageTypes.Text, AddIncomingMessageToCurrentTab = false };
            service.ResponseMessageTemplate = "echo: ${" + service.Id + "}";
            var receiver = CreateWorkflow(sender, service);

            var serviceManager = new SendReceiveManager();
            var started = new ManualResetEventSlim();
            var stopped = new ManualResetEventSlim();
            serviceManager.ReceivingStartedWorkflow += (s, e) => started.Set();
            serviceManager.ReceivingStopped += (s, id) => stopped.Set();
            serviceManager.StartReceiving(service);
            try
            {
                // Waits for ReceivingStartedWorkflow before injecting, so the call does not reach
                // a port that is not yet listening.
                Assert.True(started.Wait(TimeSpan.FromSeconds(20)), "the web-service receiver did not start");

                var response = new SendReceiveManager().InjectMessage(receiver, string.Format(Adt, 1));

                XNamespace contract = "http://DravaZo/WebServiceReceiver";
                Assert.Equal("echo: Hello", XDocument.Parse(response).Descendants(contract + "SendMessageResult").Single().Value);
            }
            finally
            {
                // Stops the receiver in finally, even if an assertion failed, so its port is
                // released, and checks that it stopped within the time limit.
                serviceManager.StopReceiving();
                Assert.True(stopped.Wait(TimeSpan.FromSeconds(20)), "the web-service receiver did not stop");
            }
        }

        /// <summary>
        /// The transformer stores PID-5.1, upper-cased, in the Family variable. Transformers =
        /// transformer.Id attaches it to the sender, whose script writes that variable into MSA-2
        /// of its response template. Smith becomes SMITH, so the reply's MSA line reads
        /// MSA|AA|SMITH.
        /// </summary>
        [Fact]
        public void CodeSenderAndCodeTransformerRunTheirCSharp()
        {
            var transformer = new TransformerSetting { Name = "Family" };
            transformer.Transformers.Add(new CodeTransformerAction { Code = "workflowInstance.SetVariable(\"Family\", workflowInstance.ReceivingActivityInstance.Message.GetValueAtPath(\"PID-5.1\").ToUpper());" });
            var sender = new CodeSenderSetting
            {
                Name = "Code",
                UseResponse = true,
                Transformers = transformer.Id,
                ResponseMessageTemplate = "MSH|^~\\&|DRAVAZO|||||ACK|1|P|2.5.1\rMSA|AA|\r",
                Code = "activityInstance.ResponseMessage.SetValueAtPath(\"MSA-2\", workflowInstance.GetVariable(\"Family\"));",
            };
            var receiver = CreateWorkflow(sender, transformer);

            var response = new SendReceiveManager().InjectMessage(receiver, string.Format(Adt, 1));

            Assert.StartsWith("MSH|^~\\&|DRAVAZO|||||ACK|1|P|2.5.1\rMSA|AA|SMITH", response);

            // A script that throws fails the activity with the script's own message.
            sender.Code = "throw new InvalidOperationException(\"no family\");";
            // The sender object is the one held in the installed settings, so changing Code
            // applies to the next injection without reinstalling anything. Each run uses a new
            // control id.
            response = new SendReceiveManager().InjectMessage(receiver, string.Format(Adt, 2));

            Assert.Contains("Error executing activities custom script code:\r\nno family", response);

            // A script that fails after an await, or is canceled, fails the activity as well.
            sender.Code = "await System.Threading.Tasks.Task.Delay(200); throw new InvalidOperationException(\"late\");";
            response = new SendReceiveManager().InjectMessage(receiver, string.Format(Adt, 3));

            Assert.Contains("Error executing activities custom script code:\r\nlate", response);

            sender.Code = "throw new OperationCanceledException();";
            response = new SendReceiveManager().InjectMessage(receiver, string.Format(Adt, 4));

            Assert.Contains("custom script code was canceled", response);
        }

        /// <summary>
        /// An MLLP peer on 127.0.0.1 that acknowledges each message: AR for control id 2, AA
        /// otherwise.
        /// </summary>
        private sealed class AcknowledgingPeer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port, which the Port property reads
            /// back after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Thread thread;
            /// <summary>
            /// Written on the peer's thread and read by the tests; writes take a lock on the list.
            /// </summary>
            public readonly List<string> Received = new List<string>();

            public AcknowledgingPeer()
            {
                listener.Start();
                thread = new Thread(Run) { IsBackground = true };
                thread.Start();
            }

            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            /// <summary>
            /// Handles one message per accepted connection: it reads up to the MLLP end bytes
            /// \x1c\r, strips the framing, records the message and writes back a framed ACK before
            /// closing the connection.
            /// </summary>
            private void Run()
            {
                try
                {
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        {
                            var stream = client.GetStream();
                            stream.ReadTimeout = 10000;
                            var text = new StringBuilder();
                            // Each byte is appended as one char, which fits the ASCII test
                            // messages. When ReadByte returns -1, the sender has closed and the
                            // loop ends.
                            while (!text.ToString().EndsWith("\x1c\r"))
                            {
                                int b = stream.ReadByte();
                                if (b < 0) break;
                                text.Append((char)b);
                            }
                            string message = text.ToString().Trim('\x0b', '\x1c', '\r');
                            lock (Received) Received.Add(message);
                            // Split index 9 is MSH-10, because the separator itself counts as
                            // MSH-1.
                            string controlId = message.Split('\r')[0].Split('|')[9];
                            string ack = $"\x0bMSH|^~\\&|PEER|||||ACK|{controlId}|P|2.5.1\rMSA|{(controlId == "2" ? "AR" : "AA")}|{controlId}\r\x1c\r";
                            var bytes = Encoding.UTF8.GetBytes(ack);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The listener was stopped.
                }
            }

            public void Dispose()
            {
                // Stopping the listener makes the blocked AcceptTcpClient throw, which Run
                // catches, so the thread ends; Join waits up to five seconds for that.
                listener.Stop();
                thread.Join(5000);
            }
        }

        /// <summary>
        /// Two messages go into one file. A directory-scan source feeds them to automatic sending
        /// through the peer, and with EndAfterProcessing set, sending stops once the folder is
        /// done. The peer must receive control ids 1 and 2 in order, and only one acknowledgement
        /// is loaded, because the reject for 2 is not.
        /// </summary>
        [Fact]
        public void EditorSendsEachMessageOfAFolderAndLoadsTheAcknowledgementsItsSettingsAllow()
        {
            var folder = Path.Combine(TestEnvironment.ProgramDataPath, "AutomaticSend");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "batch.hl7"), string.Format(Adt, 1) + "\r\n" + string.Format(Adt, 2) + "\r\n");

            using (var peer = new AcknowledgingPeer())
            {
                var automaticSend = new AutomaticSendSetting { Name = "Next" };
                var source = new DirectoryScanSourceProviderSetting { Name = "Folder", DirectoryPath = folder, DirectoryFilter = "*.hl7", EndAfterProcessing = true };
                var behaviour = new HL7V2MLLPEditorSendingBehaviourSetting { Name = "Peer", Port = peer.Port, LoadApplicationReject = false, AutomaticSendSettings = automaticSend.Id, SourceProviderSettings = source.Id };
                var manager = CreateEditorSending(behaviour, automaticSend, source);
                var acknowledgements = new List<string>();
                var sent = new List<string>();
                string error = null;
                var stopped = new ManualResetEventSlim();
                // Handlers may run on worker threads, so both lists are locked when added to.
                manager.MessageReceived += (s, message) => { lock (acknowledgements) acknowledgements.Add(message.ToString()); };
                manager.MessageSentAutomatically += (s, message) => { lock (sent) sent.Add(message.ToString()); };
                manager.RaiseError += (s, text) => error = text;
                manager.SendAutomaticallyStopped += (s, e) => stopped.Set();

                manager.StartSendingAutomatically(behaviour, new DocumentManager());

                Assert.True(stopped.Wait(TimeSpan.FromSeconds(30)), "automatic sending did not end with the folder");
                Assert.Null(error);
                Assert.Equal(new[] { "1", "2" }, peer.Received.Select(m => m.Split('\r')[0].Split('|')[9]));
                // Each message that went out is told once, on the worker's progress.
                Assert.True(SpinWait.SpinUntil(() => { lock (sent) return sent.Count >= 2; }, 10000), "the messages sent were not told");
                Assert.Equal(new[] { "1", "2" }, sent.Select(m => m.Split('\r')[0].Split('|')[9]).OrderBy(id => id));
                // The reject for message 2 is not loaded, as LoadApplicationReject is off.
                Assert.Equal(new[] { "MSA|AA|1" }, acknowledgements.Select(a => a.Split('\r')[1]));

                // A single send from the editor.
                manager.RunSingleMessageSend(behaviour, string.Format(Adt, 3), null);

                Assert.Null(error);
                // The single send's acknowledgement, AA for control id 3, is appended after the
                // one kept from automatic sending.
                Assert.Equal(new[] { "MSA|AA|1", "MSA|AA|3" }, acknowledgements.Select(a => a.Split('\r')[1]));
            }
        }

        /// <summary>
        /// With a new, empty DocumentManager, the current-tab source has nothing to send. Automatic
        /// sending must still stop, raise no error and send nothing to the peer.
        /// </summary>
        [Fact]
        public void SendingFromAnEmptyTabEndsWithoutAnError()
        {
            using (var peer = new AcknowledgingPeer())
            {
                var automaticSend = new AutomaticSendSetting { Name = "Next" };
                var source = new CurrentTabSourceProviderSetting { Name = "Tab", StartLocation = StartLocation.FirstItem };
                var behaviour = new HL7V2MLLPEditorSendingBehaviourSetting { Name = "Peer", Port = peer.Port, AutomaticSendSettings = automaticSend.Id, SourceProviderSettings = source.Id };
                var manager = CreateEditorSending(behaviour, automaticSend, source);
                string error = null;
                var stopped = new ManualResetEventSlim();
                manager.RaiseError += (s, text) => error = text;
                manager.SendAutomaticallyStopped += (s, e) => stopped.Set();

                manager.StartSendingAutomatically(behaviour, new DocumentManager());

                Assert.True(stopped.Wait(TimeSpan.FromSeconds(30)), "automatic sending did not end with the tab");
                Assert.Null(error);
                Assert.Empty(peer.Received);
            }
        }
    }
}
