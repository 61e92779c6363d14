/*
 * Exercises the engine's transformer actions by wiring one directory-scan receiver to one text
 * file-writer sender whose transformer setting holds the actions under test, then receiving a
 * message through an EngineRun and running that transformer. Each test sets the receiver's message
 * type, fills the transformer's action list and checks the sender's built text, a workflow
 * variable, a captured notification or the error message. The constructor links receiver to sender
 * and sender to transformer by id, and the helpers rely on those links.
 */
using System;
using System.Collections.Generic;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageFilters;
using DravaZo.Notifications;
using Xunit;

namespace DravaZo.Tests
{
    using FunctionSettings = DravaZo.Functions.FunctionSettings;

    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so every test starts
    /// with fresh settings and its own EngineRun.
    /// </summary>
    public class TransformerTests : IDisposable
    {
        private readonly DirectoryScanReceiverSetting receiver = new DirectoryScanReceiverSetting { Name = "Scan" };
        /// <summary>
        /// Text type, so the sender's message is plain lines that AppendLine steps build and Sent
        /// reads back.
        /// </summary>
        private readonly FileWriterSenderSetting sender = new FileWriterSenderSetting { Name = "Write", MessageType = MessageTypes.Text };
        private readonly TransformerSetting transformer = new TransformerSetting { Name = "Map" };
        private readonly EngineRun run;

        public TransformerTests()
        {
            // Reading the path first points the engine's environment singleton at the shared temp
            // folder before any settings or run are created.
            Assert.NotNull(TestEnvironment.ProgramDataPath);
            var settings = new FunctionSettings { ApplicationName = "TransformerTests" };
            settings.ReceiverSettings.Add(receiver);
            settings.SenderSettings.Add(sender);
            settings.TransformerSettings.Add(transformer);
            // The receiver lists the sender as its activity and the sender names the transformer
            // by id; Transform runs sender.Transformers, so that id must stay transformer.Id.
            receiver.Activities.Add(sender.Id);
            sender.Transformers = transformer.Id;
            run = new EngineRun(settings);
        }

        public void Dispose()
        {
            run.Dispose();
        }

        /// <summary>
        /// The sender's transformers on a received message, with an empty message for the sender to build.
        /// </summary>
        private WorkflowInstance Transform(string received, params ITransformerAction[] actions)
        {
            // Clearing first lets one test call Transform several times with fresh actions, as the
            // If test does.
            transformer.Transformers.Clear();
            transformer.Transformers.AddRange(actions);
            var workflowInstance = run.Receive(receiver, received);
            // The sender's activity instance must exist before the transformers run, since
            // outbound actions write to sender.Id.
            EngineRun.AddSender(workflowInstance, sender, "");
            // On failure the assertion shows the workflow's error message.
            Assert.True(run.ProcessTransformers(sender.Transformers, workflowInstance), workflowInstance.ErrorMessage);
            return workflowInstance;
        }

        private string Sent(WorkflowInstance workflowInstance) => workflowInstance.GetActivityInstance(sender.Id).Message.Text;

        private string Received(WorkflowInstance workflowInstance) => workflowInstance.GetActivityInstance(receiver.Id).Message.Text;

        /// <summary>
        /// An action that reads the received message at the path.
        /// </summary>
        private T From<T>(T action, string path) where T : TransformerAction
        {
            // Reads the receiver's message type at call time, so a test must set
            // receiver.MessageType before building actions with From.
            action.FromPath = path;
            action.FromSetting = receiver.Id;
            action.FromDirection = MessageSourceDirection.inbound;
            action.FromType = receiver.MessageType;
            return action;
        }

        /// <summary>
        /// The text goes in FromPath, where ${...} placeholders are expanded; wrapping it in From
        /// replaces that text with a path of the received message, as the For Each tests do with
        /// AppendLine("").
        /// </summary>
        private AppendLineTransformerAction AppendLine(string text) => new AppendLineTransformerAction { FromPath = text, ToSetting = sender.Id, ToDirection = MessageSourceDirection.outbound };

        [Fact]
        public void MappingsVariablesAndParametersBuildTheSendersMessage()
        {
            receiver.MessageType = MessageTypes.XML;
            var workflowInstance = Transform("<Patient><Name>mcdonald</Name><Id>42</Id></Patient>",
                From(new CreateVariableTransformerAction { VariableName = "Family", TextFormat = TextFormats.McNameCase }, "Patient/Name"),
                From(new CreateParameterTransformerAction { ParameterName = "Id" }, "Patient/Id"),
                new CommentTransformerAction { Comment = "the sent text" },
                new CreateMappingTransformerAction { FromPath = "Name: ${Family}", ToSetting = sender.Id, ToDirection = MessageSourceDirection.outbound, ToPath = "1", ToType = MessageTypes.Text },
                AppendLine("Id: ${ID:Padding(5)}"));

            // The variable was created as Family and is read as family; McNameCase turns mcdonald
            // into McDonald.
            Assert.Equal("McDonald", workflowInstance.GetVariable("family"));
            // The parameter Id, created as 42, is referenced as ID and padded to five characters,
            // giving 00042; the comment step adds no text.
            Assert.Equal("Name: McDonald" + Environment.NewLine + "Id: 00042", Sent(workflowInstance));
        }

        [Fact]
        public void IfRunsItsStepsOnlyWhenItsConditionsHold()
        {
            // A local function, so From runs after the message type is set to CSV and each
            // Transform call gets new action objects.
            ITransformerAction[] Actions() => new ITransformerAction[]
            {
                From(new CreateVariableTransformerAction { VariableName = "Sex" }, "1"),
                new BeginConditionalTransformerAction { Filters = { new StringMessageFilter { Path = "${Sex}", Comparer = StringMessageFilterComparers.Equals, Value = "F" } } },
                AppendLine("female"),
                new BeginConditionalTransformerAction { Filters = { new StringMessageFilter { Path = "${Sex}", Comparer = StringMessageFilterComparers.Equals, Value = "X" } } },
                AppendLine("never"),
                new EndConditionalTransformerAction(),
                new EndConditionalTransformerAction(),
                AppendLine("done"),
            };
            receiver.MessageType = MessageTypes.CSV;
            // With 7,F field 1 is F: the outer If appends female, the nested If on X skips never,
            // and done follows both ends; with 7,M only done is sent.
            Assert.Equal("female" + Environment.NewLine + "done", Sent(Transform("7,F", Actions())));
            Assert.Equal("done", Sent(Transform("7,M", Actions())));
        }

        [Fact]
        public void ForEachVisitsEveryXmlRepeatAndLeavesTheMessageAsItWas()
        {
            receiver.MessageType = MessageTypes.XML;
            var received = "<Order><Item>A</Item><Note>n</Note><Item>B</Item><Item>C</Item></Order>";
            var workflowInstance = Transform(received,
                From(new ForEachTransformerAction(), "Order/Item"),
                AppendLine("${ForEachIterator}"),
                From(AppendLine(""), "Order/Item[1]"),
                new NextTransformerAction(),
                AppendLine("end"));

            // Inside the loop Order/Item[1] reads the current repeat and ForEachIterator counts
            // from 1, so A, B and C are appended in turn and the Note between items is skipped.
            Assert.Equal(string.Join(Environment.NewLine, "1", "A", "2", "B", "3", "C", "end"), Sent(workflowInstance));
            // Looping must leave the received message unchanged.
            Assert.Equal(received, Received(workflowInstance));
            // The iterator keeps its last value, 3, after the loop ends.
            Assert.Equal("3", workflowInstance.GetVariable("ForEachIterator"));
        }

        [Fact]
        public void ForEachVisitsEveryJsonRepeat()
        {
            receiver.MessageType = MessageTypes.JSON;
            var workflowInstance = Transform("{\"order\":{\"items\":[{\"code\":\"A\"},{\"code\":\"B\"}],\"codes\":[\"x\",\"y\"]}}",
                From(new ForEachTransformerAction(), "/order/items"),
                From(AppendLine(""), "/order/items[1]/code"),
                new NextTransformerAction(),
                From(new ForEachTransformerAction(), "/order/codes"),
                From(AppendLine(""), "/order/codes[1]"),
                new NextTransformerAction());

            // In the first loop /order/items[1]/code resolves to the current array element; the
            // second loop runs over an array of plain strings.
            Assert.Equal(string.Join(Environment.NewLine, "A", "B", "x", "y"), Sent(workflowInstance));
        }

        [Fact]
        public void NotificationGoesToTheHost()
        {
            var notifications = new List<Tuple<string, Guid, bool, string>>();
            // Captures notifications instead of sending them; the finally resets the callback
            // because NotificationsManager.Instance is shared by every test.
            NotificationsManager.Instance.CreateNotificationMethod = (text, workflowId, critical, code) => notifications.Add(Tuple.Create(text, workflowId, critical, code));
            try
            {
                receiver.MessageType = MessageTypes.Text;
                Transform("late",
                    new NotificationTransformerAction { FromPath = "Order ${" + receiver.Id + " inbound} failed", Critical = true });
                // The ${<receiver id> inbound} placeholder expands to the received text late, the
                // workflow id reported is the receiver's id, and the code is
                // NotificationTransformer.
                Assert.Equal(Tuple.Create("Order late failed", receiver.Id, true, "NotificationTransformer"), Assert.Single(notifications));
            }
            finally
            {
                NotificationsManager.Instance.CreateNotificationMethod = null;
            }
        }

        [Fact]
        public void AFailingStepIsNamedByItsPosition()
        {
            receiver.MessageType = MessageTypes.XML;
            // Added directly rather than through Transform, which asserts success; the For Each is
            // the second step, hence position 2 in the error.
            transformer.Transformers.AddRange(new ITransformerAction[] { new CommentTransformerAction(), From(new ForEachTransformerAction(), "Order/Item[1]"), new NextTransformerAction() });
            var workflowInstance = run.Receive(receiver, "<Order><Item>A</Item></Order>");

            Assert.False(run.ProcessTransformers(transformer.Id, workflowInstance));
            Assert.StartsWith("Transformer Error ('For Each' at position 2):  The path in a for each transformer should not end with an explicit instance.", workflowInstance.ErrorMessage);
        }

        [Fact]
        public void ANextWithoutForEachIsAnError()
        {
            transformer.Transformers.Add(new NextTransformerAction());
            var workflowInstance = run.Receive(receiver, "x");
            // A lone Next must not send the run back to the first step for ever.
            var result = System.Threading.Tasks.Task.Run(() => run.ProcessTransformers(transformer.Id, workflowInstance));
            Assert.True(result.Wait(5000), "The transformer did not finish.");
            Assert.False(result.Result);
            Assert.Contains("Additional 'Next' transformer found without a corresponding 'For Each'", workflowInstance.ErrorMessage);
        }

        [Fact]
        public void NestedForEachVisitsTheInnerRepeatsOfEveryOuterRepeat()
        {
            receiver.MessageType = MessageTypes.XML;
            var workflowInstance = Transform("<Orders><Order><Item>A</Item><Item>B</Item></Order><Order><Item>C</Item></Order></Orders>",
                From(new ForEachTransformerAction(), "Orders/Order"),
                From(new ForEachTransformerAction(), "Orders/Order[1]/Item"),
                From(AppendLine(""), "Orders/Order[1]/Item[1]"),
                new NextTransformerAction(),
                new NextTransformerAction());

            // The inner path Orders/Order[1]/Item is taken within the current outer repeat, so the
            // first order yields A and B and the second C.
            Assert.Equal(string.Join(Environment.NewLine, "A", "B", "C"), Sent(workflowInstance));
        }
    }
}
