/*
 * Runs single workflows outside the host, each made of one receiver and its activities. They run
 * against real sockets, HTTP listeners, files and timers on the loopback and in the test data
 * folder. RunningWorkflow swaps in function settings of its own for the workflow's lifetime, and
 * disposing it stops the manager and restores the settings. Each test must therefore dispose one
 * workflow before building the next. Results are read from the message logger, which records every
 * run under the receiver's id, and from the errors and messages the manager raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DravaZo.Dialogs;
using DravaZo.Functions;
using DravaZo.Functions.Receivers;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Activities;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.WCF;
using DravaZo.Workflow.MessageTypeOptions;
using DravaZo.Integrations;
using DravaZo.MessageLog;
using Xunit;

namespace DravaZo.Tests
{
    using FunctionSettings = DravaZo.Functions.FunctionSettings;

    /// <summary>
    /// A workflow started as WorkflowHost.Start starts one: its settings in the function settings, a
    /// hosted manager with handlers as the host's, StartReceiving, then a wait until the receiver is up.
    /// </summary>
    internal sealed class RunningWorkflow : IDisposable
    {
        /// <summary>
        /// Hosted like the manager the host creates. Tests read its IsReceiving flag, and one reads
        /// its private CurrentReceiver.
        /// </summary>
        public readonly SendReceiveManager Manager = new SendReceiveManager { IsHosted = true };
        public readonly IReceiverSetting Receiver;
        /// <summary>
        /// Filled from manager events on other threads, so readers lock the list, as the tests that
        /// wait for an error do.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> MessagesReceived = new List<string>();
        /// <summary>
        /// Captured by the field initializer, which runs before the constructor body replaces the
        /// settings. Dispose can therefore restore the settings that were in force before this
        /// workflow.
        /// </summary>
        private readonly FunctionSettings previousSettings = SystemSettings.Instance.FunctionSettings;

        public RunningWorkflow(IReceiverSetting receiver, params ISetting[] activities)
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
            Receiver = receiver;
            // A new, empty set of function settings, so only this workflow's settings are visible
            // while it runs.
            SystemSettings.Instance.FunctionSettings = new FunctionSettings();
            FunctionHelpers.GetSettingsCollection(receiver).Add(receiver);
            foreach (var setting in activities)
            {
                FunctionHelpers.GetSettingsCollection(setting).Add(setting);
                // Only activities are linked to the receiver. Other settings, such as a
                // transformer, are just stored and are found through the id an activity refers to.
                if (setting is IActivitySetting)
                {
                    receiver.Activities.Add(setting.Id);
                }
            }
            // The wait ends on the first of two events: the receiver has started, or an error was
            // raised.
            var started = new ManualResetEventSlim();
            Manager.ReceivingStartedWorkflow += (sender, e) => started.Set();
            // An error also releases the wait. A receiver that cannot start then fails at the
            // Assert.Empty below with its error text, instead of after 10 seconds.
            Manager.RaiseError += (sender, text) => { lock (Errors) { Errors.Add(text); } started.Set(); };
            Manager.MessageReceived += (sender, message) => { lock (MessagesReceived) { MessagesReceived.Add(message.Text); } };
            // Handlers are attached before StartReceiving, so neither the start event nor an early
            // error can be missed.
            Manager.StartReceiving(receiver);
            Assert.True(started.Wait(10000), "The receiver did not start.");
            Assert.Empty(Errors);
        }

        /// <summary>
        /// The log entries of this workflow, once count runs have ended.
        /// </summary>
        public List<ILogItem> WaitForLog(int count)
        {
            // Runs still in Processing are not counted. After 10 seconds the wait gives up without
            // failing, and the caller's asserts then see fewer entries.
            SpinWait.SpinUntil(() => MessageLogger.Instance.GetLog(Receiver.Id).Values.Count(i => i.Status != LogItemStatus.Processing) >= count, 10000);
            // Ordered by Instance; the tests expect this to match the order in which messages were
            // sent.
            return MessageLogger.Instance.GetLog(Receiver.Id).Values.OrderBy(i => i.Instance).ToList();
        }

        public void Dispose()
        {
            // StopReceiving alone does not end reception at once, so IsReceiving is polled until
            // the port or watcher is released for the next test.
            Manager.StopReceiving();
            SpinWait.SpinUntil(() => !Manager.IsReceiving, 10000);
            SystemSettings.Instance.FunctionSettings = previousSettings;
        }

        /// <summary>
        /// A client that gives up after 10 seconds.
        /// </summary>
        public static WebClient Client()
        {
            return new WebClientSupportingCertificates(10000, false, null, false);
        }

    }

    public class WorkflowRunTests
    {
        /// <summary>
        /// The SOAP 1.1 envelope namespace, in which WebServiceReceiverAnswersASoap11Call writes
        /// its call.
        /// </summary>
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// The namespace of the receiver's service contract, used both for the request element and
        /// to find SendMessageResult in the reply.
        /// </summary>
        private static readonly XNamespace Service = "http://DravaZo/WebServiceReceiver";
        private const string Adt = "MSH|^~\\&|SENDAPP|SENDFAC|RECVAPP|RECVFAC|20240101120000||ADT^A01^ADT_A01|MSG00001|P|2.5.1\rPID|1||12345^^^HOSP^MR||Smith^John";

        /// <summary>
        /// A peer that takes one framed message and answers with the reply given, in UTF-8 or the
        /// encoding given.
        /// </summary>
        private static Task<string> MllpPeer(out int port, string reply, Encoding encoding = null)
        {
            // Bound to port 0 and started before the method returns, so the sender can connect as
            // soon as the caller hands it the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return Task.Run(() =>
            {
                try
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var text = "";
                        var buffer = new byte[1000];
                        // Reads until the text ends with the MLLP frame end, 0x1c then CR, so the
                        // returned text is the whole frame including its 0x0b start byte.
                        while (!text.EndsWith("\x1c\r"))
                        {
                            text += Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                        }
                        // The reply is framed the same way, 0x0b before and 0x1c CR after, and
                        // encoded with the given encoding, or UTF-8 when none is given.
                        var bytes = (encoding ?? Encoding.UTF8).GetBytes("\x0b" + reply + "\x1c\r");
                        stream.Write(bytes, 0, bytes.Length);
                        return text;
                    }
                }
                finally
                {
                    listener.Stop();
                }
            });
        }

        [Fact]
        public void MllpReceiverAnswersWithAnAck()
        {
            // ReturnApplicationAccept has the receiver build its own ACK for the incoming message.
            var receiver = new MLLPReceiverSetting { Name = "E1", Server = "127.0.0.1", Port = TestHost.FreePort(), MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true };
            using (var workflow = new RunningWorkflow(receiver))
            {
                var reply = TestHost.SendMllp(receiver.Port, Adt);

                // The ACK swaps the sending and receiving application and facility fields of the
                // incoming header.
                Assert.StartsWith("\x0bMSH|^~\\&|RECVAPP|RECVFAC|SENDAPP|SENDFAC|", reply);
                Assert.Contains("|ACK^A01^ACK|", reply);
                // MSA|AA followed by the incoming control id MSG00001 acknowledges that very
                // message.
                Assert.Contains("\rMSA|AA|MSG00001", reply);
                var log = Assert.Single(workflow.WaitForLog(1));
                Assert.Equal(LogItemStatus.Completed, log.Status);
                Assert.Equal(Adt, log.SourceMessage);
                // The logged response is the reply with its MLLP frame bytes removed.
                Assert.Equal(reply.Trim('\x0b', '\x1c', '\r'), log.ResponseMessage);
                Assert.Empty(workflow.Errors);
                // The MessageReceived event arrives on another thread, so it is polled for.
                Assert.True(SpinWait.SpinUntil(() => workflow.MessagesReceived.Count == 1, 10000));
                Assert.Equal(Adt, workflow.MessagesReceived[0]);
            }
        }

        [Fact]
        public void MllpReceiverAnswersEachConnectionItsOwnMessageAndReadsLongMessagesWhole()
        {
            // With KeepConnectionOpen off, the test expects exactly one reply per connection.
            var receiver = new MLLPReceiverSetting { Name = "E1 one per connection", Server = "127.0.0.1", Port = TestHost.FreePort(), MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true, KeepConnectionOpen = false };
            // The é falls across the receiver's 1000-byte reads: the frame start and 998 bytes come first.
            var head = Adt + "\rNTE|1||";
            // The head plus the x's is 998 ASCII characters. With the 0x0b start byte, bytes 1 to
            // 999 are single-byte, and é's two UTF-8 bytes are bytes 1000 and 1001. The first read
            // therefore ends halfway through the character.
            var longMessage = head + new string('x', 998 - head.Length) + "é\rNTE|2||end";
            using (var workflow = new RunningWorkflow(receiver))
            {
                // The ACK shows the long message was taken as one message; its logged source is
                // compared with it at the end.
                Assert.Contains("\rMSA|AA|MSG00001", TestHost.SendMllp(receiver.Port, longMessage));

                // A client sends two frames at once and leaves after the first reply.
                using (var client = new TcpClient(IPAddress.Loopback.ToString(), receiver.Port))
                {
                    client.ReceiveTimeout = 10000;
                    // Two frames in one write; only the reply to the first is read before the
                    // client closes.
                    var bytes = Encoding.UTF8.GetBytes("\x0b" + Adt.Replace("MSG00001", "MSG00002") + "\x1c\r\x0b" + Adt.Replace("MSG00001", "MSG00003") + "\x1c\r");
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    var buffer = new byte[1000];
                    Assert.Contains("\rMSA|AA|MSG00002", Encoding.UTF8.GetString(buffer, 0, client.GetStream().Read(buffer, 0, buffer.Length)));
                }
                // The next client's reply is to its own message.
                Assert.Contains("\rMSA|AA|MSG00004", TestHost.SendMllp(receiver.Port, Adt.Replace("MSG00001", "MSG00004")));
                // The long message is logged first and unchanged, é included.
                Assert.Equal(longMessage, workflow.WaitForLog(1)[0].SourceMessage);
            }
        }

        [Fact]
        public void MllpReceiverThatCannotReadAMessageClosesTheConnection()
        {
            // An XML receiver, given text that does not parse.
            var receiver = new MLLPReceiverSetting { Name = "E1 bad XML", Server = "127.0.0.1", Port = TestHost.FreePort(), MessageType = MessageTypes.XML };
            using (var workflow = new RunningWorkflow(receiver))
            {
                Assert.Equal("", TestHost.SendMllp(receiver.Port, "<unclosed>"));
                // The failure surfaces as a raised error, polled under the list's lock.
                Assert.True(SpinWait.SpinUntil(() => { lock (workflow.Errors) return workflow.Errors.Count > 0; }, 10000), "the error was not raised");
            }
        }

        [Fact]
        public void HttpReceiverTurnsQueryParametersAndUrlSectionsIntoVariables()
        {
            // ExtractParameters and ExtractUrlSections turn query values and the path sections
            // after the service name into variables that the response template can use.
            var receiver = new HttpReceiverSetting
            {
                Name = "E2", Port = TestHost.FreePort(), ServiceName = "Patients", MessageType = MessageTypes.Text,
                ExtractParameters = true, ExtractUrlSections = true,
                ResponseMessageTemplate = "${HttpMethod} ward=${Ward} section=${Section} id=${Id}",
            };
            receiver.QueryStringParameters["Ward"] = new VariableCreator("Ward", "");
            // URL sections are matched in order. The first section after Patients fills Section,
            // and Id, with nothing in its place, takes its default none.
            receiver.UrlSections.Add(new VariableCreator("Section", ""));
            receiver.UrlSections.Add(new VariableCreator("Id", "none", true));
            using (var workflow = new RunningWorkflow(receiver))
            using (var client = RunningWorkflow.Client())
            {
                // UploadString sends a POST by default. The section is percent-encoded in the URL
                // and arrives decoded as ward a.
                var reply = client.UploadString("http://127.0.0.1:" + receiver.Port + "/Patients/ward%20a?Ward=W1&Other=X", "hello");

                Assert.Equal("POST ward=W1 section=ward a id=none", reply);
                var log = Assert.Single(workflow.WaitForLog(1));
                Assert.Equal("hello", log.SourceMessage);
                Assert.Equal(reply, log.ResponseMessage);
                // Variable names are logged in upper case, SECTION for Section.
                Assert.Contains(log.Variables, v => v.Name == "SECTION" && v.Value == "ward a");
            }
        }

        [Fact]
        public void HttpReceiverChecksBasicCredentialsWithoutSsl()
        {
            var receiver = new HttpReceiverSetting
            {
                Name = "E2 credentials", Port = TestHost.FreePort(), ServiceName = "Patients", MessageType = MessageTypes.Text,
                Authentication = true, AuthenticationUserName = "ward", AuthenticationPassword = "secret", ResponseMessageTemplate = "welcome",
            };
            using (var workflow = new RunningWorkflow(receiver))
            using (var client = RunningWorkflow.Client())
            {
                var url = "http://127.0.0.1:" + receiver.Port + "/Patients/";
                // Wrong password first: the receiver answers 401, and WebClient throws a
                // WebException carrying that response.
                client.Credentials = new NetworkCredential("ward", "wrong");
                var refused = Assert.Throws<WebException>(() => client.UploadString(url, "hello"));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);

                // WebClient resends with the credentials after the 401 challenge, so the right
                // pair gets the template's welcome.
                client.Credentials = new NetworkCredential("ward", "secret");
                Assert.Equal("welcome", client.UploadString(url, "hello"));
                // Only the accepted request produced a log entry; the refused one did not run the
                // workflow.
                Assert.Single(workflow.WaitForLog(1));
            }
        }

        [Fact]
        public void HttpReceiverOfBinaryMessagesThatReturnsNoResponseAnswersEmpty()
        {
            // With ReturnNoResponse the HTTP answer carries no body, yet the run is still logged
            // as completed.
            var receiver = new HttpReceiverSetting { Name = "E2 binary", Port = TestHost.FreePort(), ServiceName = "Scans", MessageType = MessageTypes.Binary, ReturnNoResponse = true };
            using (var workflow = new RunningWorkflow(receiver))
            using (var client = RunningWorkflow.Client())
            {
                // Three raw bytes form the body, and UploadData returns the empty response body as
                // an empty array.
                Assert.Empty(client.UploadData("http://127.0.0.1:" + receiver.Port + "/Scans/", new byte[] { 1, 2, 3 }));
                Assert.Equal(LogItemStatus.Completed, Assert.Single(workflow.WaitForLog(1)).Status);
                Assert.Empty(workflow.Errors);
            }
        }

        [Fact]
        public void HttpReceiverServiceFindsEachResponseByIdAndGivesUpAfterItsTimeout()
        {
            // A service built from a setting without a running workflow. Its private
            // ReturnResponseMessage is reached by reflection to queue responses.
            var service = new HttpReceiverService(new HttpReceiverSetting { Name = "E2 queue", ServiceName = "Queue" });
            var returnResponse = typeof(HttpReceiverService).GetMethod("ReturnResponseMessage", BindingFlags.NonPublic | BindingFlags.Instance);
            // The first response's request is no longer waited for.
            returnResponse.Invoke(service, new object[] { new QueueItem(1) });
            // Response 2 is queued behind response 1, which no caller waits for, so the lookup
            // must search past it by id.
            returnResponse.Invoke(service, new object[] { new QueueItem(2) { ResponseMessage = "second" } });

            // Run on a task so that a hang shows up as a failed 5-second wait rather than a stuck
            // test. The 100 is the wait limit passed to the method.
            var second = Task.Run(() => service.WaitForOutboundMessage(2, 100));
            Assert.True(((IAsyncResult)second).AsyncWaitHandle.WaitOne(5000), "the response behind another was not found");
            Assert.Equal("second", second.Result.ResponseMessage);

            var unanswered = Task.Run(() => service.WaitForOutboundMessage(3, 100));
            Assert.True(((IAsyncResult)unanswered).AsyncWaitHandle.WaitOne(5000), "the wait did not end");
            // With nothing queued for id 3 the method throws TimeoutException, which the faulted
            // task wraps in an AggregateException.
            Assert.IsType<TimeoutException>(unanswered.Exception.InnerException);
        }

        [Fact]
        public void WebServiceReceiverAnswersASoap11Call()
        {
            // With ReturnCustomResponse off and ReturnApplicationAccept on, the SOAP result is the
            // receiver's own ACK.
            var receiver = new WebServiceReceiverSetting { Name = "E3", Port = TestHost.FreePort(), ServiceName = "Results", MessageType = MessageTypes.HL7V2, ReturnCustomResponse = false, ReturnApplicationAccept = true };
            using (var workflow = new RunningWorkflow(receiver))
            using (var client = RunningWorkflow.Client())
            {
                client.Headers["Content-Type"] = "text/xml; charset=utf-8";
                // SOAP 1.1 names the operation in a quoted SOAPAction header and uses text/xml as
                // the content type.
                client.Headers["SOAPAction"] = "\"http://DravaZo/WebServiceReceiver/IWebServiceReceiverService/SendMessage\"";
                var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                    new XElement(Service + "SendMessage", new XElement(Service + "message", Adt))));
                var reply = XDocument.Parse(client.UploadString("http://127.0.0.1:" + receiver.Port + "/Results", envelope.ToString()));

                // The ACK comes back as the text of SendMessageResult in the service namespace.
                var result = reply.Descendants(Service + "SendMessageResult").Single().Value;
                Assert.StartsWith("MSH|^~\\&|RECVAPP|RECVFAC|SENDAPP|SENDFAC|", result);
                Assert.EndsWith("MSA|AA|MSG00001", result);
                var log = Assert.Single(workflow.WaitForLog(1));
                // XML carries each segment's CR as a line feed, which the HL7 parser also reads.
                Assert.Equal(Adt.Replace('\r', '\n'), log.SourceMessage);
                Assert.Equal(result, log.ResponseMessage.Replace('\r', '\n'));
            }
        }

        [Fact]
        public void DirectoryScanProcessesADroppedFileAndMovesIt()
        {
            // Each scan test works in a folder of its own under the test data path.
            var directory = Path.Combine(TestEnvironment.ProgramDataPath, "E4");
            Directory.CreateDirectory(directory);
            // A file that holds no message is moved too, under its own name: first, and after a moved file.
            File.WriteAllText(Path.Combine(directory, "first.hl7"), "");
            // MoveIntoDirectoryOnComplete moves each processed file into done, keeping its name.
            var receiver = new DirectoryScanReceiverSetting { Name = "E4", DirectoryPath = directory, MoveIntoDirectoryOnComplete = true, DirectoryToMoveInto = Path.Combine(directory, "done") };
            using (var workflow = new RunningWorkflow(receiver))
            {
                // One file holding two messages, each ending in CR; each message becomes a run of
                // its own.
                File.WriteAllText(Path.Combine(directory, "in.hl7"), Adt + "\r" + Adt.Replace("MSG00001", "MSG00002") + "\r");

                var logs = workflow.WaitForLog(2);
                // Index 9 after splitting on | is MSH-10, the control id, so this checks that the
                // runs follow file order.
                Assert.Equal(new[] { "MSG00001", "MSG00002" }, logs.Select(l => l.SourceMessage.Split('|')[9]));
                Assert.All(logs, l => Assert.Equal(LogItemStatus.Completed, l.Status));
                // Each run carries the scanned file's name as a variable.
                Assert.All(logs, l => Assert.Contains(l.Variables, v => v.Name == "DIRECTORYSCANNERFILENAME" && v.Value == "in.hl7"));
                // Mono moves a file by linking it into place and then unlinking the original, so the
                // original's going is waited for: by then the moved file is in place.
                Assert.True(SpinWait.SpinUntil(() => !File.Exists(Path.Combine(directory, "in.hl7")), 10000));
                Assert.True(File.Exists(Path.Combine(directory, "done", "in.hl7")));

                File.WriteAllText(Path.Combine(directory, "empty.hl7"), "");
                Assert.True(SpinWait.SpinUntil(() => !File.Exists(Path.Combine(directory, "empty.hl7")), 10000));
                // Sorted by name, done must hold exactly these three files, the scanned one only
                // once.
                Assert.Equal(new[] { "empty.hl7", "first.hl7", "in.hl7" }, Directory.GetFiles(Path.Combine(directory, "done")).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Empty(workflow.Errors);
            }
        }

        [Fact]
        public void DirectoryScanThatLeavesItsFilesTakesEachOnceAfterAWatcherError()
        {
            var directory = Path.Combine(TestEnvironment.ProgramDataPath, "E4 kept");
            Directory.CreateDirectory(directory);
            // No move option is set, so processed files stay in the folder.
            var receiver = new DirectoryScanReceiverSetting { Name = "E4 kept", DirectoryPath = directory };
            using (var workflow = new RunningWorkflow(receiver))
            {
                File.WriteAllText(Path.Combine(directory, "in.hl7"), Adt);
                // The first file's run is awaited, so the file has been taken before the watcher
                // error.
                workflow.WaitForLog(1);

                // The watcher reports an error, as it does when its buffer overflows; the next idle
                // pass starts it again.
                var scan = typeof(SendReceiveManager).GetField("CurrentReceiver", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(workflow.Manager);
                var watcher = (FileSystemWatcher)scan.GetType().GetField("watcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scan);
                typeof(FileSystemWatcher).GetMethod("OnError", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(watcher, new object[] { new ErrorEventArgs(new InternalBufferOverflowException()) });
                // The receiver is expected to switch events back on after the error.
                Assert.True(SpinWait.SpinUntil(() => watcher.EnableRaisingEvents, 10000));

                // The file it left in place is not taken again, and the idle pass logs no run.
                Assert.False(SpinWait.SpinUntil(() => MessageLogger.Instance.GetLog(receiver.Id).Count > 1, 2000));
            }
        }

        [Fact]
        public void TimerRunsItsIterationsAndEnds()
        {
            // Three runs 300 ms apart, after which the receiver ends by itself.
            var receiver = new TimerReceiverSetting { Name = "E5", Interval = TimeSpan.FromMilliseconds(300), Iterations = 3, EndAfterProcessing = true };
            using (var workflow = new RunningWorkflow(receiver))
            {
                var logs = workflow.WaitForLog(3);

                Assert.Equal(3, logs.Count);
                Assert.All(logs, l => Assert.Equal(LogItemStatus.Completed, l.Status));
                // Runs 1 and 3 are two intervals apart, 600 ms; the 550 ms bound leaves 50 ms for
                // timer jitter.
                Assert.True(logs[2].StartDate - logs[0].StartDate >= TimeSpan.FromMilliseconds(550));
                // EndAfterProcessing stops the manager once the last iteration has run.
                Assert.True(SpinWait.SpinUntil(() => !workflow.Manager.IsReceiving, 10000));
            }
        }

        [Fact]
        public void ATimersLastRunThatFailsIsLoggedErroredAndRaised()
        {
            // The listener only reserves a loopback port for the sender's URL; it never accepts a
            // connection.
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            // Interval zero and one iteration give a single run right after the start.
            var receiver = new TimerReceiverSetting { Name = "E5 failing", Interval = TimeSpan.Zero, Iterations = 1, EndAfterProcessing = true };
            var sender = new HttpSenderSetting { Name = "E5 sender", Server = "http://127.0.0.1:" + ((IPEndPoint)peer.LocalEndpoint).Port + "/", ContentType = "text/plain", MessageType = MessageTypes.Text, MessageTemplate = "hello" };
            using (var workflow = new RunningWorkflow(receiver, sender))
            {
                // Closed once the workflow has started, the port refuses the send or resets it.
                peer.Stop();

                // The sender's failure against the closed port is raised as an error.
                Assert.True(SpinWait.SpinUntil(() => { lock (workflow.Errors) return workflow.Errors.Count > 0; }, 10000), "the error was not raised");
                // The run itself is logged as Errored, not just the sender activity.
                Assert.Equal(LogItemStatus.Errored, workflow.WaitForLog(1)[0].Status);
            }
        }

        [Fact]
        public void MllpSenderRelaysTheMessageAndReturnsThePeersReply()
        {
            // The peer's own ACK, told apart from one the receiver would build by its PEER sending
            // fields and control id P1.
            const string peerAck = "MSH|^~\\&|PEER|PEERFAC|SENDAPP|SENDFAC|20240101120001||ACK^A01^ACK|P1|P|2.5.1\rMSA|AA|MSG00001";
            var peer = MllpPeer(out int peerPort, peerAck);
            // ReturnResponseFromActivity, with the sender's id set below, makes the receiver
            // answer with whatever the sender got back.
            var receiver = new MLLPReceiverSetting { Name = "E7", Server = "127.0.0.1", Port = TestHost.FreePort(), MessageType = MessageTypes.HL7V2, ReturnResponseFromActivity = true };
            // The template naming the receiver's id stands for the incoming message, so the sender
            // relays it unchanged. UseResponse keeps the peer's reply.
            var sender = new MLLPSenderSetting { Name = "E7 sender", Port = peerPort, MessageType = MessageTypes.HL7V2, MessageTemplate = "${" + receiver.Id + "}", UseResponse = true };
            receiver.ReturnResponseFromActivityId = sender.Id;
            using (var workflow = new RunningWorkflow(receiver, sender))
            {
                var reply = TestHost.SendMllp(receiver.Port, Adt);

                // The peer task ends after answering, returning the framed text it read.
                Assert.True(peer.Wait(10000));
                // The peer received the message exactly, in a single MLLP frame.
                Assert.Equal("\x0b" + Adt + "\x1c\r", peer.Result);
                Assert.Equal("\x0b" + peerAck + "\x1c\r", reply);
                var activity = workflow.WaitForLog(1)[0].Activities[sender.Id];
                Assert.Equal(LogItemStatus.Completed, activity.Status);
                // The sender's logged response is the ACK without its frame bytes.
                Assert.Equal(peerAck, activity.ResponseMessage);
            }
        }

        [Fact]
        public void MllpSenderReadsThePeersReplyInItsEncodingAndWaitsItsOwnTimeout()
        {
            // An é that falls across the sender's 25-byte reads, and one in the sender's own Latin-1.
            const string splitAck = "MSH|^~\\&|PEER|PEERFAC|Xé|SENDFAC|20240101120001||ACK^A01^ACK|P1|P|2.5.1\rMSA|AA|MSG00001";
            // In the UTF-8 round, é's first byte is the 25th of the frame, after the start byte
            // and 23 ASCII characters, so a 25-byte read ends mid-character. In the Latin-1 round,
            // é is one byte in both peer and sender.
            foreach (var encoding in new[] { "", "iso-8859-1" })
            {
                // An empty name makes MllpPeer fall back to UTF-8, and the same name is passed to
                // the sender as its Encoding.
                var peer = MllpPeer(out int peerPort, splitAck, encoding == "" ? null : Encoding.GetEncoding(encoding));
                var receiver = new MLLPReceiverSetting { Name = "E7 encoding", Server = "127.0.0.1", Port = TestHost.FreePort(), MessageType = MessageTypes.HL7V2, ReturnResponseFromActivity = true };
                var sender = new MLLPSenderSetting { Name = "E7 encoding sender", Port = peerPort, Encoding = encoding, MessageType = MessageTypes.HL7V2, MessageTemplate = "${" + receiver.Id + "}", UseResponse = true };
                receiver.ReturnResponseFromActivityId = sender.Id;
                using (var workflow = new RunningWorkflow(receiver, sender))
                {
                    // The peer's ACK is relayed back to the client whole, in both encodings.
                    Assert.Equal("\x0b" + splitAck + "\x1c\r", TestHost.SendMllp(receiver.Port, Adt));
                    Assert.True(peer.Wait(10000));
                    Assert.Equal(splitAck, workflow.WaitForLog(1)[0].Activities[sender.Id].ResponseMessage);
                }
            }

            // A peer that never answers is given up on after the sender's own second.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var receiver = new MLLPReceiverSetting { Name = "E7 timeout", Server = "127.0.0.1", Port = TestHost.FreePort(), MessageType = MessageTypes.HL7V2 };
                // TimeoutSeconds 1 against a listener that accepts the connection into its backlog
                // but never replies.
                var sender = new MLLPSenderSetting { Name = "E7 timeout sender", Port = ((IPEndPoint)silent.LocalEndpoint).Port, TimeoutSeconds = 1, MessageType = MessageTypes.HL7V2, MessageTemplate = "${" + receiver.Id + "}", UseResponse = true };
                using (var workflow = new RunningWorkflow(receiver, sender))
                {
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    TestHost.SendMllp(receiver.Port, Adt);

                    // 8 seconds leaves room for connecting and logging around the sender's
                    // 1-second timeout.
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8), "the sender waited " + watch.Elapsed);
                    // The silent peer leaves the sender activity Errored.
                    Assert.Equal(LogItemStatus.Errored, workflow.WaitForLog(1)[0].Activities[sender.Id].Status);
                }
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void HttpSenderPostsToThePeerAndKeepsItsReply()
        {
            var port = TestHost.FreePort();
            // A timer that runs once, straight away, drives the sender without any incoming
            // message.
            var receiver = new TimerReceiverSetting { Name = "E8", Interval = TimeSpan.Zero, Iterations = 1, EndAfterProcessing = true };
            // WorkflowInstanceId is filled in the URL, the body and the header alike, so all three
            // must carry the same run's instance.
            var sender = new HttpSenderSetting
            {
                Name = "E8 sender", Server = "http://127.0.0.1:" + port + "/inbox/${WorkflowInstanceId}", ContentType = "text/csv",
                MessageType = MessageTypes.Text, MessageTemplate = "hello ${WorkflowInstanceId}",
                Headers = new List<DatabaseSettingParameter> { new DatabaseSettingParameter { Name = "X-Instance", Value = "#${WorkflowInstanceId}" } },
            };
            using (var peer = new HttpListener())
            {
                peer.Prefixes.Add("http://127.0.0.1:" + port + "/");
                peer.Start();
                // The context is requested before the workflow starts, so the single request is
                // caught.
                var request = peer.GetContextAsync();
                using (var workflow = new RunningWorkflow(receiver, sender))
                {
                    Assert.True(request.Wait(10000));
                    var context = request.Result;
                    // The last URL segment is the instance the sender put into the path.
                    var instance = context.Request.Url.Segments.Last();
                    Assert.Equal("POST", context.Request.HttpMethod);
                    Assert.Equal("text/csv", context.Request.ContentType);
                    Assert.Equal("#" + instance, context.Request.Headers["X-Instance"]);
                    Assert.Equal("hello " + instance, new StreamReader(context.Request.InputStream).ReadToEnd());
                    var reply = Encoding.UTF8.GetBytes("accepted");
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    // Closing the response delivers accepted to the sender, which logs it as its
                    // response.
                    context.Response.Close();

                    var activity = workflow.WaitForLog(1)[0].Activities[sender.Id];
                    Assert.Equal(LogItemStatus.Completed, activity.Status);
                    Assert.Equal("accepted", activity.ResponseMessage);
                }
            }
        }

        [Fact]
        public void AnInvalidServerCertificateIsRefusedUnlessTheUserIsWarnedOfIt()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
            // A self-signed certificate, with issuer equal to subject, built in memory for the
            // validator to judge.
            var key = new RSACryptoServiceProvider(1024);
            var certificate = new X509Certificate2(new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(), IssuerName = "CN=DravaZo peer", SubjectName = "CN=DravaZo peer",
                NotBefore = DateTime.Now.AddDays(-1), NotAfter = DateTime.Now.AddDays(30), SubjectPublicKey = key,
            }.Sign(key));
            // The process-wide callback is saved here and restored in finally, because
            // StartValidating replaces it.
            var previous = ServicePointManager.ServerCertificateValidationCallback;
            try
            {
                CertificateValidator.StartValidating();
                var validate = ServicePointManager.ServerCertificateValidationCallback;
                // Neither sender is connected; the request and the SMTP client only serve as the
                // sender argument the callback receives.
                var request = WebRequest.CreateHttp("https://127.0.0.1:1/inbox");
                using (var mail = new SmtpClient("127.0.0.1"))
                {
                    foreach (var sender in new object[] { request, mail })
                    {
                        // Both kinds of sender get the same answer: no policy errors passes, and a
                        // chain error is refused.
                        Assert.True(validate(sender, certificate, null, SslPolicyErrors.None));
                        Assert.False(validate(sender, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
                    }
                }

                CertificateValidator.WarnAboutInvalidCertificates = true;
                // With WarnAboutInvalidCertificates set, the same chain error is accepted.
                Assert.True(validate(request, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
            }
            finally
            {
                // The static flag and callback are put back for later tests.
                CertificateValidator.WarnAboutInvalidCertificates = false;
                ServicePointManager.ServerCertificateValidationCallback = previous;
            }
        }

        [Fact]
        public void FileWriterWritesAHeaderAndRollsItsFiles()
        {
            var directory = Path.Combine(TestEnvironment.ProgramDataPath, "E10");
            // Three runs 10 ms apart, feeding a writer that holds at most two records per file.
            var receiver = new TimerReceiverSetting { Name = "E10", Interval = TimeSpan.FromMilliseconds(10), Iterations = 3, EndAfterProcessing = true };
            // Every file gets the header line first and then one line per run, and is moved into
            // done when finished.
            var writer = new FileWriterSenderSetting
            {
                Name = "E10 writer", MessageType = MessageTypes.Text, MessageTemplate = "line ${WorkflowInstanceId}",
                MessageTypeOptions = new TextMessageTypeOption { HasHeader = true, Header = "header" },
                FilePathToWrite = Path.Combine(directory, "out.txt"), MaxRecordsPerFile = 2,
                MoveIntoDirectoryOnComplete = true, DirectoryToMoveInto = Path.Combine(directory, "done"),
            };
            using (var workflow = new RunningWorkflow(receiver, writer))
            {
                // The instances of the three runs, in run order, used to build the expected lines.
                var runs = workflow.WaitForLog(3).Select(l => l.Instance).ToList();
                // The manager's stop is awaited before reading done, since the second file is not
                // finished while the workflow runs.
                Assert.True(SpinWait.SpinUntil(() => !workflow.Manager.IsReceiving, 10000));

                // Two lines fill the first file; closing moves the second.
                var files = Directory.GetFiles(Path.Combine(directory, "done")).Select(File.ReadAllText);
                // Runs 0 and 1 fill the first file, header plus two lines, and run 2 goes to the
                // second, so sorting by length puts the one-line file first. A leading byte order
                // mark and CRLF line ends are stripped, so the comparison does not depend on the
                // platform.
                Assert.Equal(new[] { $"header\nline {runs[2]}\n", $"header\nline {runs[0]}\nline {runs[1]}\n" }, files.Select(f => f.TrimStart('\uFEFF').Replace("\r\n", "\n")).OrderBy(f => f.Length));
                // Nothing is left at the write path once both files have moved.
                Assert.False(File.Exists(writer.FilePathToWrite));
            }
        }

        [Fact]
        public void CustomActivityAndTransformerFromAPlugInRun()
        {
            // The plug-in is installed beside the engine, which the test runner may have copied elsewhere.
            var engineLibraries = Path.Combine(Path.GetDirectoryName(typeof(SystemSettings).Assembly.Location), "Custom Libraries");
            Directory.CreateDirectory(engineLibraries);
            // CodeBase gives the test assembly's build folder, where the sample plug-in is built
            // under Custom Libraries.
            var built = Path.Combine(Path.GetDirectoryName(new Uri(typeof(WorkflowRunTests).Assembly.CodeBase).LocalPath), "Custom Libraries", "SamplePlugin.dll");
            // Overwrites any copy left by an earlier run.
            File.Copy(built, Path.Combine(engineLibraries, "SamplePlugin.dll"), true);

            // As a workflow file brings them: type names, parameters, and the activity's out message.
            var upperCase = new CustomTransformerAction { CustomTransformerTypeName = "SamplePlugin.UpperCaseTransformer, SamplePlugin", CustomTransformerName = "Upper case" };
            // The transformer upper-cases the PID-5.1 value and appends Suffix. The expected
            // result is therefore that value in capitals, a hyphen, and the run's instance.
            upperCase.Parameters["Path"] = new CreateParameterTransformerAction { ParameterName = "Path", FromPath = "PID-5.1" };
            upperCase.Parameters["Suffix"] = new CreateParameterTransformerAction { ParameterName = "Suffix", FromPath = "-${WorkflowInstanceId}" };
            var transformer = new TransformerSetting { Name = "E13 transformer", Transformers = new List<ITransformerAction> { upperCase } };
            var receiver = new MLLPReceiverSetting { Name = "E13", Server = "127.0.0.1", Port = TestHost.FreePort(), MessageType = MessageTypes.HL7V2, ReturnResponseFromActivity = true };
            // The activity takes PID-5.1 through the transformer named by id into a variable and
            // answers from its response template. The receiver then returns that answer.
            var activity = new CustomActivityContainerSetting
            {
                Name = "E13 activity", CustomActivityTypeName = "SamplePlugin.CopyFieldActivity, SamplePlugin", OutMessage = new OutMessageAttribute(),
                Parameters = new Dictionary<string, CustomActivityParameter> { ["Path"] = new CustomActivityParameter { ParameterName = "Path", Value = "PID-5.1" } },
                MessageType = MessageTypes.HL7V2, MessageTemplate = "${" + receiver.Id + "}", Transformers = transformer.Id,
                ResponseMessageType = MessageTypes.HL7V2, ResponseMessageTemplate = "MSH|^~\\&|PLUGIN|||||||ACK|1|P|2.5.1\rMSA|AA|MSG00001",
            };
            receiver.ReturnResponseFromActivityId = activity.Id;
            using (var workflow = new RunningWorkflow(receiver, transformer, activity))
            {
                var reply = TestHost.SendMllp(receiver.Port, Adt);

                var log = workflow.WaitForLog(1)[0];
                var copied = "SMITH-" + log.Instance;
                // The template's MSA segment gains a field holding the copied value, which shows
                // that the plug-in shaped the reply.
                Assert.StartsWith("\x0bMSH|^~\\&|PLUGIN|||||||ACK|1|P|2.5.1\rMSA|AA|MSG00001|" + copied + "\r", reply);
                Assert.Equal(LogItemStatus.Completed, log.Status);
                Assert.Contains(log.Variables, v => v.Name == "COPIED" && v.Value == copied);
                // The activity's logged response ends with a listing of its variables, Copied
                // among them.
                Assert.EndsWith("Variables:\r\n\r\nCopied: \"" + copied + "\"", log.Activities[activity.Id].ResponseMessage);
            }
        }

        [Fact]
        public void WithoutACustomLibrariesFolderNoCustomTypesAreFound()
        {
            var engineLibraries = Path.Combine(Path.GetDirectoryName(typeof(SystemSettings).Assembly.Location), "Custom Libraries");
            // The folder is moved aside rather than deleted, and moved back in finally so later
            // plug-in tests still find it.
            var aside = engineLibraries + " aside";
            // The scan itself, as the lists that SystemSettings keeps would hold its result for later tests.
            var scan = typeof(SystemSettings).GetMethod("GetImplementationsOfInterfaceFromCustomLibs", BindingFlags.NonPublic | BindingFlags.Static);
            if (Directory.Exists(engineLibraries))
            {
                Directory.Move(engineLibraries, aside);
            }
            try
            {
                // The private static scan is invoked directly; with the folder gone it must find
                // no ICustomTransformer types.
                Assert.Empty((List<Type>)scan.Invoke(null, new object[] { typeof(ICustomTransformer) }));
            }
            finally
            {
                if (Directory.Exists(aside))
                {
                    Directory.Move(aside, engineLibraries);
                }
            }
        }

        [Fact]
        public void ReprocessAndInjectRunTheActivitiesBesideTheRunningWorkflow()
        {
            // The writer's target file; MaxRecordsPerFile 10 keeps both messages in one file.
            var file = Path.Combine(TestEnvironment.ProgramDataPath, "E20", "out.hl7");
            var second = Adt.Replace("MSG00001", "MSG00002");
            var receiver = new MLLPReceiverSetting { Name = "E20", Server = "127.0.0.1", Port = TestHost.FreePort(), MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true };
            var writer = new FileWriterSenderSetting { Name = "E20 writer", MessageType = MessageTypes.HL7V2, MessageTemplate = "${" + receiver.Id + "}", FilePathToWrite = file, MaxRecordsPerFile = 10 };
            using (var workflow = new RunningWorkflow(receiver, writer))
            {
                // Each on a manager of its own, as the host reprocesses.
                new SendReceiveManager { IsHosted = true }.ReprocessMessage(receiver, Adt);
                // InjectMessage returns the receiver's reply to the injected message, here its ACK
                // for MSG00002.
                var reply = new SendReceiveManager { IsHosted = true }.InjectMessage(receiver, second);

                Assert.EndsWith("\rMSA|AA|MSG00002", reply);
                // Both messages reached the running workflow's writer in the order sent, each
                // followed by a line break.
                Assert.Equal(Adt + Environment.NewLine + second + Environment.NewLine, File.ReadAllText(file));
                var logs = workflow.WaitForLog(2);
                // Both runs are logged under the receiver's id as if received, and the reprocessed
                // one also got its ACK for MSG00001.
                Assert.Equal(new[] { Adt, second }, logs.Select(l => l.SourceMessage));
                Assert.EndsWith("\rMSA|AA|MSG00001", logs[0].ResponseMessage);
                Assert.All(logs, l => Assert.Equal(LogItemStatus.Completed, l.Status));
                Assert.Empty(workflow.Errors);
            }
        }
    }
}
