/*
 * Tests MessageLogger, the singleton log of workflow runs. The first test checks saving and
 * reloading after a real HTTP receiver and file writer have run. The second checks how GetLogs
 * searches, pages and filters runs that were logged directly as MessageEvents. The second test
 * logs under a new Guid, and the first clears its own workflow's log, so counts are unaffected by
 * other workflows held in the shared logger. NoDate is passed wherever a date bound is left unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DravaZo.Functions;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using Xunit;

namespace DravaZo.Tests
{
    public class MessageLogTests
    {
        private static readonly DateTime NoDate = MessageLogger.nodate;

        public MessageLogTests()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
        }

        [Fact]
        public void RunsAreClearedAndSavedThenLoadedBackWithTheirActivities()
        {
            // The receiver's reply template and the writer's message template both insert the
            // received message through ${receiver.Id}, so posting "first" yields the reply "ok
            // first".
            var receiver = new HttpReceiverSetting { Name = "E18", Port = TestHost.FreePort(), ServiceName = "Log", MessageType = MessageTypes.Text };
            receiver.ResponseMessageTemplate = "ok ${" + receiver.Id + "}";
            var writer = new FileWriterSenderSetting { Name = "E18 writer", MessageType = MessageTypes.Text, MessageTemplate = "${" + receiver.Id + "}", FilePathToWrite = Path.Combine(TestEnvironment.ProgramDataPath, "E18", "out.txt"), MaxRecordsPerFile = 10 };
            using (var workflow = new RunningWorkflow(receiver, writer))
            using (var client = RunningWorkflow.Client())
            {
                client.UploadString("http://127.0.0.1:" + receiver.Port + "/Log", "first");
                client.UploadString("http://127.0.0.1:" + receiver.Port + "/Log", "second");
                // Waits until two runs are logged before saving, so both runs are on disk when the
                // log is cleared.
                var ran = workflow.WaitForLog(2);

                MessageLogger.Instance.Save();
                MessageLogger.Instance.ClearWorkflowLog(receiver.Id);
                // After clearing, GetLogs counts no runs for the workflow. The Load on the next
                // line must then bring both runs back from what Save wrote.
                Assert.Equal(0, MessageLogger.Instance.GetLogs(receiver.Id, 0, 20, NoDate, NoDate, false, false, false, false, false, null).ServerCount);
                MessageLogger.Instance.Load();

                var loaded = MessageLogger.Instance.GetLogs(receiver.Id, 0, 20, NoDate, NoDate, false, false, false, false, false, null).LogItems.ToList();
                Assert.Equal(new[] { "first", "second" }, loaded.Select(l => l.SourceMessage));
                Assert.Equal(new[] { "ok first", "ok second" }, loaded.Select(l => l.ResponseMessage));
                Assert.Equal(ran.Select(l => l.Instance), loaded.Select(l => l.Instance));
                Assert.All(loaded, l => Assert.Equal(LogItemStatus.Completed, l.Status));
                Assert.All(loaded, l => Assert.Contains(l.Variables, v => v.Name == "HTTPMETHOD" && v.Value == "POST"));
                // Each run has one activity entry per step, keyed by setting id in workflow order:
                // receiver first, then writer.
                Assert.All(loaded, l => Assert.Equal(new[] { receiver.Id, writer.Id }, l.Activities.Keys));
                Assert.Equal("first", loaded[0].Activities[writer.Id].SourceMessage);
                Assert.Equal("E18 writer", loaded[0].Activities[writer.Id].Name);
            }
        }

        /// <summary>
        /// Logs one run as the functions do: received, an activity that sent, then completed or errored.
        /// </summary>
        private static void LogRun(Guid workflowId, int instance, string source, string response, string sent, string error)
        {
            var workflowInstance = new WorkflowInstance(workflowId, instance);
            // The same fixed activity id is used for every run. It differs from workflowId, which
            // carries the Sent message as an activity of the run.
            var activityId = new Guid("00000000-0000-0000-0000-000000000001");
            MessageLogger.Instance.AddMessage(new MessageEvent(source, workflowInstance, workflowId, LogItemStatus.Processing, LogItemDataType.Received));
            MessageLogger.Instance.AddMessage(new MessageEvent(sent, workflowInstance, activityId, LogItemStatus.Processing, LogItemDataType.Sent));
            MessageLogger.Instance.AddMessage(new MessageEvent(response, workflowInstance, workflowId, LogItemStatus.Processing, LogItemDataType.Response));
            // The Completed event carries no message text. An error, when given, is logged after
            // completion, and the test below expects that run to count as errored.
            MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, workflowId, LogItemStatus.Completed));
            if (error != null)
            {
                MessageLogger.Instance.AddMessage(new MessageEvent(error, workflowInstance, workflowId, LogItemStatus.Errored, LogItemDataType.Error));
            }
        }

        /// <summary>
        /// Four runs are logged, and run 2 carries the only error. From the calls below, the second
        /// argument is how many items to skip and the third how many to return. The last flag lists
        /// newest first: skipping 1 of 4,3,2,1 and taking 2 gives 3 and 2, while ServerCount still
        /// counts all four matches.
        /// </summary>
        [Fact]
        public void GetLogsSearchesPagesAndFiltersErrors()
        {
            var id = Guid.NewGuid();
            LogRun(id, 1, "ADT Smith", "ACK 1", "to ward", null);
            LogRun(id, 2, "ADT Jones", "ACK 2", "to theatre", "Port closed");
            LogRun(id, 3, "ORU Smith", "NAK smith", "to lab", null);
            LogRun(id, 4, "ORU Brown", "ACK 4", "to lab", null);
            var logger = MessageLogger.Instance;
            List<int> Instances(LogResults results) => results.LogItems.Select(l => l.Instance).ToList();

            var page = logger.GetLogs(id, 1, 2, NoDate, NoDate, false, false, false, false, true, null);
            Assert.Equal(new[] { 3, 2 }, Instances(page));
            Assert.Equal(4, page.ServerCount);

            // With the third flag set, only run 2 is returned, together with its error text. The
            // fourth flag returns the other three, oldest first.
            var errors = logger.GetLogs(id, 0, 20, NoDate, NoDate, false, false, true, false, false, null);
            Assert.Equal(new[] { 2 }, Instances(errors));
            Assert.Equal(1, errors.ServerCount);
            Assert.Equal("Port closed", errors.LogItems.Single().ErrorMessage);
            Assert.Equal(new[] { 1, 3, 4 }, Instances(logger.GetLogs(id, 0, 20, NoDate, NoDate, false, false, false, true, false, null)));

            // The search text matches without regard to case. NAK is found only in run 3's
            // response when the second flag is set. Sent text such as "to lab" is found only when
            // the first flag is set: runs 3 and 4 match, page size 1 returns the newest, 4, and
            // ServerCount gives 2.
            Assert.Equal(new[] { 1, 3 }, Instances(logger.GetLogs(id, 0, 20, NoDate, NoDate, false, false, false, false, false, "smith")));
            Assert.Equal(new[] { 1, 3 }, Instances(logger.GetLogs(id, 0, 20, NoDate, NoDate, false, true, false, false, false, "SMITH")));
            Assert.Equal(new[] { 3 }, Instances(logger.GetLogs(id, 0, 20, NoDate, NoDate, false, true, false, false, false, "NAK")));
            Assert.Empty(Instances(logger.GetLogs(id, 0, 20, NoDate, NoDate, false, true, false, false, false, "to lab")));
            var found = logger.GetLogs(id, 0, 1, NoDate, NoDate, true, false, false, false, true, "to lab");
            Assert.Equal(new[] { 4 }, Instances(found));
            Assert.Equal(2, found.ServerCount);

            // Every run was logged just now, so a start bound a minute ago keeps all four, and an
            // end bound a minute ago keeps none.
            Assert.Equal(4, logger.GetLogs(id, 0, 20, DateTime.Now.AddMinutes(-1), NoDate, false, false, false, false, false, null).ServerCount);
            Assert.Equal(0, logger.GetLogs(id, 0, 20, NoDate, DateTime.Now.AddMinutes(-1), false, false, false, false, false, null).ServerCount);
        }
    }
}
