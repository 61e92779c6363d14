/*
 * Drives the integration host end to end. Workflows are saved to the host's settings stores, the
 * host singleton is discarded and built again, and the tests then call the same host methods the
 * controllers call. Traffic runs over MLLP, HTTP and SMTP on loopback ports.
 * SaveWorkflowAndReloadHost is the common setup and RemoveWorkflow the common cleanup, and every
 * test that creates a workflow removes it in a finally block, so later reloads do not find it.
 * State is shared through the process-wide host, SystemSettings and the message logger, so these
 * tests rely on TestHost having started the host beforehand.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using DravaZo.Workflow;
using DravaZo.Workflow.MessageTypeOptions;
using IntegrationHost.Server;
using IntegrationHost.Types;
using Xunit;

namespace DravaZo.Tests
{
    using WorkflowHost = IntegrationHost.Server.WorkflowHost;

    /// <summary>
    /// The host program's jobs (S1–S11; S2 and S3 are C1's, through the client). Unlicensed, the
    /// routes refuse; past the licence check the tests call what the controllers call, on the host
    /// that TestHost started. S8 and S9 run as VariableTests and LookupTablesTests call them.
    /// </summary>
    public class HostServerTests
    {
        /// <summary>
        /// One HL7 v2 ADT message with its segments separated by CR. The receivers answer it with
        /// an ACK, and tests replace its control id MSG00001 to tell copies apart.
        /// </summary>
        private const string Adt = "MSH|^~\\&|SENDAPP|SENDFAC|RECVAPP|RECVFAC|20240101120000||ADT^A01^ADT_A01|MSG00001|P|2.5.1\rPID|1||12345^^^HOSP^MR||Smith^John";

        /// <summary>
        /// One client shared by all tests, as HttpClient is meant to be reused; S1 and S11 send
        /// through it.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Saves a workflow as the host keeps one (its settings in the host's function settings, its
        /// state in the runtime settings), then has the host load again from what is saved, as when
        /// the program starts: a workflow saved as running is started.
        /// </summary>
        private static MLLPReceiverSetting SaveWorkflowAndReloadHost(bool isRunning, params ISetting[] activities)
        {
            // Fails early when TestHost has not started the host, since everything below reads and
            // writes its stores.
            Assert.NotNull(TestHost.Url);
            // A fresh name and a free port per call keep workflows from different tests apart, and
            // the receiver acknowledges each HL7 message itself.
            var receiver = new MLLPReceiverSetting { Name = "Host " + Guid.NewGuid().ToString("N"), Server = "127.0.0.1", Port = TestHost.FreePort(), MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true };
            // Loading the saved function settings first keeps what earlier calls saved, so two
            // calls in one test leave two workflows in the store.
            SystemSettings.Instance.FunctionSettings = DravaZo.Functions.FunctionSettings.Load("DravaZoIntegrationServer");
            FunctionHelpers.GetSettingsCollection(receiver).Add(receiver);
            foreach (var setting in activities)
            {
                FunctionHelpers.GetSettingsCollection(setting).Add(setting);
                // Unlike RunningWorkflow, every setting passed in is linked to the receiver as an
                // activity, in the order given; the export in S4 shows that order.
                receiver.Activities.Add(setting.Id);
            }
            SystemSettings.Instance.FunctionSettings.Save();

            var runtimeSettings = WorkflowRuntimeSettings2.Load("DravaZoIntegrationServer");
            // The runtime record shares the receiver's id, and its IsRunning flag decides whether
            // the reloaded host starts the workflow.
            runtimeSettings.Workflows[receiver.Id] = new IntegrationHost.Types.Workflow { Id = receiver.Id, Name = receiver.Name, IsRunning = isRunning };
            runtimeSettings.Save();
            // The host is one instance per process; dropping it loads the host again, as a new process would.
            typeof(WorkflowHost).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Reading Instance builds the new host from the saved stores. A workflow saved as
            // running is therefore listening before the test sends to it, as S1 relies on.
            Assert.NotNull(WorkflowHost.Instance);
            return receiver;
        }

        /// <summary>
        /// Unlicensed, the removal fails after the workflow is gone, where it would release the
        /// licence service's slot with the licence number.
        /// </summary>
        private static void RemoveWorkflow(Guid id)
        {
            try
            {
                // Only NullReferenceException is swallowed; any other failure of the removal still
                // fails the test.
                WorkflowHost.Instance.RemoveWorkflow(id);
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// A small SMTP server on 127.0.0.1 that takes one message and returns its text.
        /// </summary>
        private static Task<string> SmtpListener(out int port)
        {
            // Port 0 lets the system pick a free port, which is read back from the bound endpoint.
            // The listener starts before the method returns, so a client can connect at once.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return Task.Run(() =>
            {
                try
                {
                    // Only the first connection is served. The finally block stops the listener
                    // whether the exchange ends normally or throws.
                    using (var client = listener.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream()))
                    using (var writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true })
                    {
                        // The greeting goes out first, because an SMTP client waits for it before
                        // sending any command.
                        writer.WriteLine("220 localhost");
                        var message = new StringBuilder();
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // After DATA, every line up to the lone dot is kept as the message
                            // text. Headers such as Subject arrive there too, which S6 reads.
                            if (line.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 go ahead");
                                while ((line = reader.ReadLine()) != null && line != ".")
                                {
                                    message.AppendLine(line);
                                }
                                writer.WriteLine("250 ok");
                            }
                            else if (line.StartsWith("QUIT"))
                            {
                                writer.WriteLine("221 bye");
                                break;
                            }
                            else
                            {
                                // Any other command, such as HELO, MAIL or RCPT, is simply
                                // accepted.
                                writer.WriteLine("250 ok");
                            }
                        }
                        // Reached on QUIT or when the client closes. A client that leaves before
                        // DATA yields an empty string.
                        return message.ToString();
                    }
                }
                finally
                {
                    listener.Stop();
                }
            });
        }

        [Fact]
        public void S1_AWorkflowSavedAsRunningRestartsWithTheHostWhichStartsAndStops()
        {
            // Saved as running, so the reload alone must start the receiver.
            var receiver = SaveWorkflowAndReloadHost(true);
            var url = "http://localhost:" + TestHost.FreePort() + "/";
            var service = new WorkflowHostService();
            try
            {
                Assert.Contains("|ACK^A01^ACK|", TestHost.SendMllp(receiver.Port, Adt));
                // The message count may lag behind the ACK, so it is polled for up to 10 seconds.
                Assert.True(SpinWait.SpinUntil(() => WorkflowHost.Instance.GetWorkflow(receiver.Id).MessagesCount == 1, 10000));

                // The service is given its own address through SharedSettings before it starts;
                // the finally block puts back the test host's address.
                SharedSettings.HostUrl = url;
                service.Start();
                Assert.Equal(HttpStatusCode.OK, Client.GetAsync(url + "WorkflowHost/Ping").Result.StatusCode);
                service.Stop();
                // After Stop nothing answers on that address, so the request itself fails.
                Assert.ThrowsAny<Exception>(() => Client.GetAsync(url + "WorkflowHost/Ping").Result);
                // Still saved as running, so it starts again with the next start of the program.
                Assert.True(WorkflowRuntimeSettings2.Load("DravaZoIntegrationServer").Workflows[receiver.Id].IsRunning);
            }
            finally
            {
                SharedSettings.HostUrl = TestHost.Url;
                RemoveWorkflow(receiver.Id);
            }
        }

        [Fact]
        public void S4_WorkflowsStartStopExportAndAreRemoved()
        {
            // A sender aimed at a port from FreePort where no listener is opened, so every message
            // the workflow takes fails at this activity.
            var failing = new MLLPSenderSetting { Name = "closed port", Server = "127.0.0.1", Port = TestHost.FreePort(), MessageType = MessageTypes.HL7V2, MessageTemplate = "x" };
            var receiver = SaveWorkflowAndReloadHost(false, failing);
            var host = WorkflowHost.Instance;
            try
            {
                Assert.Contains(receiver.Id, host.GetWorkflows().Select(w => w.Id));
                Assert.False(host.GetWorkflow(receiver.Id).IsRunning);

                // Saved as stopped, so the workflow runs only from this Start on.
                Assert.True(host.Start(receiver.Id).IsRunning);
                TestHost.SendMllp(receiver.Port, Adt);
                var workflow = host.GetWorkflow(receiver.Id);
                // The workflow object is read once and then polled. The host updates the counts on
                // that same object, and ClearReceivedCount and ClearFailedCount reset them there.
                Assert.True(SpinWait.SpinUntil(() => workflow.MessagesCount == 1 && workflow.FailedMessagesCount == 1, 10000));
                host.ClearReceivedCount(receiver.Id);
                host.ClearFailedCount(receiver.Id);
                Assert.Equal(0, workflow.MessagesCount);
                Assert.Equal(0, workflow.FailedMessagesCount);

                Assert.False(host.Stop(receiver.Id).IsRunning);
                // A stopped workflow closes its listening port, so a new connection is refused.
                Assert.Throws<SocketException>(() => new TcpClient(IPAddress.Loopback.ToString(), receiver.Port));

                using (var export = new MemoryStream())
                {
                    host.ExportWorkflowPattern(receiver.Id).CopyTo(export);
                    var file = WorkflowFile.GetWorkflowFile(export.ToArray());
                    // The exported file lists the receiver first and then its activities, in the
                    // order they were linked.
                    Assert.Equal(new[] { receiver.Id, failing.Id }, file.WorkflowPattern.Select(s => s.Id));
                }
            }
            finally
            {
                RemoveWorkflow(receiver.Id);
            }
            // Checked after removal: the host has forgotten both the workflow and its receiver
            // setting.
            Assert.Null(host.GetWorkflow(receiver.Id));
            Assert.Null(host.GetReceiverSetting(receiver.Id));
        }

        [Fact]
        public void S4_AReimportThatTheLicenceStepsRefuseKeepsTheExistingWorkflow()
        {
            var receiver = SaveWorkflowAndReloadHost(true);
            var host = WorkflowHost.Instance;
            try
            {
                byte[] file;
                using (var export = new MemoryStream())
                {
                    // The exported stream is copied out whole, giving the bytes of a workflow file
                    // just as a client would upload them.
                    host.ExportWorkflowPattern(receiver.Id).CopyTo(export);
                    file = export.ToArray();
                }
                // Unlicensed, the release and the request of the licence slot fail.
                Assert.ThrowsAny<Exception>(() => host.ImportWorkflow(file));

                // The failed import must leave the workflow as it was: running in memory,
                // answering on its port, and present in both saved stores.
                Assert.True(host.GetWorkflow(receiver.Id).IsRunning);
                Assert.NotNull(host.GetReceiverSetting(receiver.Id));
                Assert.Contains("|ACK^A01^ACK|", TestHost.SendMllp(receiver.Port, Adt));
                Assert.True(WorkflowRuntimeSettings2.Load("DravaZoIntegrationServer").Workflows[receiver.Id].IsRunning);
                Assert.Contains(receiver.Id, DravaZo.Functions.FunctionSettings.Load("DravaZoIntegrationServer").ReceiverSettings.Select(s => s.Id));
            }
            finally
            {
                RemoveWorkflow(receiver.Id);
            }
        }

        [Fact]
        public void S5_ASchedulerStartsAStoppedWorkflowAtItsTime()
        {
            var receiver = SaveWorkflowAndReloadHost(false);
            var host = WorkflowHost.Instance;
            try
            {
                // The minute of the schedule must not pass before ProcessSchedules runs.
                if (DateTime.Now.Second > 55)
                {
                    Thread.Sleep(6000);
                }
                var now = DateTime.Now;
                // Today's weekday and the current time of day. The asserts below pin the schedule
                // to this moment, so a minute later or a day later it does not run.
                var schedule = new Schedule { WorkflowId = receiver.Id, IsEnabled = true, Days = { now.DayOfWeek }, StartTime = now.TimeOfDay };
                Assert.True(schedule.RunsAtThisTime(now));
                Assert.False(schedule.RunsAtThisTime(now.AddMinutes(1)));
                Assert.False(schedule.RunsAtThisTime(now.AddDays(1)));

                host.AddSchedule(receiver.Id, schedule);
                Assert.True(host.GetWorkflow(receiver.Id).HasSchedule);
                // The host keeps the very object added, not a copy, so the LastStarted read later
                // is that of this instance.
                Assert.Same(schedule, host.GetSchedule(receiver.Id));

                // Called directly, so the test decides when schedules are checked.
                host.ProcessSchedules();
                Assert.True(host.GetWorkflow(receiver.Id).IsRunning);
                // LastStarted is the start minute with its seconds dropped. For example, a now of
                // 14:07:43.2 gives 14:07:00 on the same day.
                Assert.Equal(now.Date.AddHours(now.Hour).AddMinutes(now.Minute), schedule.LastStarted);

                host.RemoveSchedule(receiver.Id);
                Assert.False(host.GetWorkflow(receiver.Id).HasSchedule);
                Assert.Null(host.GetSchedule(receiver.Id));
            }
            finally
            {
                RemoveWorkflow(receiver.Id);
            }
        }

        [Fact]
        public void S5_AWorkflowThatFailsToStartLeavesTheOtherSchedulesDue()
        {
            // Two reloads. The second reload loads both workflows from the store, and host is that
            // second instance.
            var broken = SaveWorkflowAndReloadHost(false);
            var receiver = SaveWorkflowAndReloadHost(false);
            var host = WorkflowHost.Instance;
            // Without its receiver setting the broken workflow cannot start.
            SystemSettings.Instance.FunctionSettings.ReceiverSettings.Remove(host.GetReceiverSetting(broken.Id));
            try
            {
                if (DateTime.Now.Second > 55)
                {
                    Thread.Sleep(6000);
                }
                var now = DateTime.Now;
                // Both schedules fall due in the current minute.
                host.AddSchedule(broken.Id, new Schedule { WorkflowId = broken.Id, IsEnabled = true, Days = { now.DayOfWeek }, StartTime = now.TimeOfDay });
                host.AddSchedule(receiver.Id, new Schedule { WorkflowId = receiver.Id, IsEnabled = true, Days = { now.DayOfWeek }, StartTime = now.TimeOfDay });

                host.ProcessSchedules();
                Assert.False(host.GetWorkflow(broken.Id).IsRunning);
                // The broken start does not stop the loop: the other workflow still starts, and
                // its LastStarted is saved to the runtime store.
                Assert.True(host.GetWorkflow(receiver.Id).IsRunning);
                var minute = now.Date.AddHours(now.Hour).AddMinutes(now.Minute);
                Assert.Equal(minute, WorkflowRuntimeSettings2.Load("DravaZoIntegrationServer").Schedules[receiver.Id].LastStarted);
            }
            finally
            {
                // Schedules are removed before the workflows, so none is left in the store for
                // later tests.
                host.RemoveSchedule(broken.Id);
                host.RemoveSchedule(receiver.Id);
                RemoveWorkflow(broken.Id);
                RemoveWorkflow(receiver.Id);
            }
        }

        [Fact]
        public void S6_AnAlertMailsTheStartOfItsWorkflow()
        {
            var receiver = SaveWorkflowAndReloadHost(false);
            var host = WorkflowHost.Instance;
            // The SMTP listener is running before the alert is given its port.
            var mail = SmtpListener(out int port);
            var alertId = Guid.NewGuid();
            var alert = new Alert
            {
                IsEnabled = true, WorkflowId = receiver.Id, AlertWhenIntegrationStarted = true, SmtpServer = "127.0.0.1", Port = port,
                ToEmailAddress = { "ward@example.org" }, FromEmailAddress = "host@example.org", EmailBody = "It started.",
            };
            try
            {
                host.AddAlert(alertId, alert);
                Assert.Same(alert, host.GetAlert(alertId));
                Assert.Contains(alert, host.GetAllAlerts());
                // The alert is also saved to the runtime store, as a fresh load shows.
                Assert.Equal(alert.ToEmailAddress, WorkflowRuntimeSettings2.Load("DravaZoIntegrationServer").Alerts[alertId].ToEmailAddress);

                host.Start(receiver.Id);

                // Starting the workflow sends the mail. The task ends once the listener has taken
                // the whole exchange.
                Assert.True(mail.Wait(10000));
                Assert.Contains("Subject: DravaZo Started alert for " + receiver.Name, mail.Result);
                Assert.Contains("It started.", mail.Result);
            }
            finally
            {
                // The alert is removed before the workflow, and GetAlert returning null afterwards
                // shows the host no longer holds it.
                host.RemoveAlert(alertId);
                RemoveWorkflow(receiver.Id);
            }
            Assert.Null(host.GetAlert(alertId));
        }

        [Fact]
        public void S7_TheHostsLogSettingIsAppliedToTheMessageLogger()
        {
            Assert.NotNull(TestHost.Url);
            // Log settings are tested on the host as it stands; no workflow is saved or reloaded.
            var host = WorkflowHost.Instance;
            var activity = Guid.NewGuid();
            try
            {
                // Guid.Empty keys the setting that is applied to the message logger. Its
                // ExcludeSelectedActivities style shows up on the logger as
                // ExcludeNamedActivities, with the listed id among those excluded.
                host.AddLogSetting(Guid.Empty, new LogSetting { MaxRecords = 7, RecordActivities = true, ActivityExemptionStyle = LogExemptionStyles.ExcludeSelectedActivities, ExcludedActivities = { activity } });
                // A setting under any other id is only stored, so the logger keeps the 7 records
                // set by the Guid.Empty entry.
                host.AddLogSetting(activity, new LogSetting { WorkflowId = activity, MaxRecords = 3 });

                Assert.Equal(7, MessageLogger.Instance.MaxRecords);
                Assert.True(MessageLogger.Instance.RecordActivities);
                Assert.True(MessageLogger.Instance.ExcludeNamedActivities);
                Assert.False(MessageLogger.Instance.OnlyProcessNamedActivities);
                Assert.Contains(activity, MessageLogger.Instance.ActivitiesToExclude);
                Assert.Equal(3, host.GetLogSetting(activity).MaxRecords);
                Assert.Contains(host.GetLogSetting(activity), host.GetAllLogSetting());
            }
            finally
            {
                // The Guid.Empty entry is first overwritten with a default setting, whose values
                // the logger takes before the entry is removed. The check after finally expects
                // 1000 records.
                host.AddLogSetting(Guid.Empty, new LogSetting());
                host.RemoveLogSetting(Guid.Empty);
                host.RemoveLogSetting(activity);
            }
            Assert.Equal(1000, MessageLogger.Instance.MaxRecords);
            Assert.Null(host.GetLogSetting(activity));
        }

        [Fact]
        public void S10_TheMessageLogIsReadClearedAndReprocessed()
        {
            // Saved as running, so the receiver logs the first message without a Start call.
            var receiver = SaveWorkflowAndReloadHost(true);
            var host = WorkflowHost.Instance;
            try
            {
                TestHost.SendMllp(receiver.Port, Adt);
                Assert.True(SpinWait.SpinUntil(() => MessageLogger.Instance.GetLog(receiver.Id).Count == 1, 10000));

                // Reprocessed under another control id, so the second log entry can be found by
                // searching for that id.
                host.ReprocessMessage(receiver.Id, Adt.Replace("MSG00001", "MSG00002"));
                // With no date bounds and an empty search text, the query covers both entries, so
                // ServerCount is 2.
                var logs = MessageLogger.Instance.GetLogs(receiver.Id, 0, 20, MessageLogger.nodate, MessageLogger.nodate, false, false, false, false, false, "");
                Assert.Equal(2, logs.ServerCount);
                // The search text narrows the query to the reprocessed message alone.
                var found = MessageLogger.Instance.GetLogs(receiver.Id, 0, 20, MessageLogger.nodate, MessageLogger.nodate, false, false, false, false, false, "MSG00002");
                Assert.Contains("MSG00002", Assert.Single(found.LogItems).SourceMessage);
                // An unknown id is refused with a plain Exception carrying exactly this text.
                Assert.Equal("Workflow doesn't exist.", Assert.Throws<Exception>(() => host.ReprocessMessage(Guid.NewGuid(), Adt)).Message);

                MessageLogger.Instance.ClearWorkflowLog(receiver.Id);
                Assert.Empty(MessageLogger.Instance.GetLogs(receiver.Id, 0, 20, MessageLogger.nodate, MessageLogger.nodate, false, false, false, false, false, "").LogItems);
            }
            finally
            {
                RemoveWorkflow(receiver.Id);
            }
        }

        /// <summary>
        /// Nothing listens on port 1 of the loopback, and Connect Timeout limits each failed open
        /// to about 2 seconds.
        /// </summary>
        [Fact]
        public void S11_DatabaseTestsReportTheSqlServerConnectionError()
        {
            // Enlist=false: Mono's WCF leaves a completed TransactionScope on pool threads after a
            // SOAP 1.2 (WSHttpBinding) call, and SqlClient reads it when it enlists the connection.
            const string connection = "Server=127.0.0.1,1;Database=HostLog;User Id=sa;Password=secret;Connect Timeout=2;Enlist=false";
            // PUTs with no body to a route that carries the connection string in its path, and
            // returns the response body as text. Web API writes a string result as JSON, hence the
            // surrounding quotes.
            Func<string, string> put = route => Client.PutAsync(TestHost.Url + route, null).Result.Content.ReadAsStringAsync().Result;
            Assert.Equal("\"Connection String not set.\"", put("WorkflowHost/TestConnectionString/"));
            Assert.Equal("\"Invalid connection string, please correct.\"", put("WorkflowHost/TestConnectionString/nonsense"));
            // No SQL Server here: error 40, the connection could not be opened.
            Assert.Contains("error: 40", put("WorkflowHost/TestConnectionString/" + connection));
            Assert.Contains("error: 40", put("MessageLog/TestLogDatabaseState/" + connection));
            Assert.Equal("\"Connection String not set.\"", Client.GetAsync(TestHost.Url + "MessageLog/TestCurrentLogDatabaseState").Result.Content.ReadAsStringAsync().Result);

            // Creating the database fails on the same unreachable server, and this route answers
            // with status 500 and the error text in the body.
            var created = Client.PutAsync(TestHost.Url + "MessageLog/CreateDatabase/" + connection, null).Result;
            Assert.Equal(HttpStatusCode.InternalServerError, created.StatusCode);
            Assert.Contains("error: 40", created.Content.ReadAsStringAsync().Result);
        }
    }
}
