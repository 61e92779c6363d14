/*
 * Tests how FunctionHelpers.GetFunctionMessage builds a message object for each message type, and
 * how those objects read and change values by path. EngineRun, which other test classes also use,
 * puts a FunctionSettings into the SystemSettings singleton for one test and builds workflow
 * instances whose first activity is a received message; its Dispose puts the earlier settings
 * back. The path tests cover XML, JSON, JSON held as XML while SharedSettings.ProcessJsonAsXML is
 * on, CSV by field index, and text and binary messages, where any path means the whole text.
 */
using System;
using System.Collections.Generic;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;
using Xunit;

namespace DravaZo.Tests
{
    using FunctionSettings = DravaZo.Functions.FunctionSettings;

    /// <summary>
    /// One message through the engine as SendReceiveManager takes it: the settings in SystemSettings, where
    /// FunctionHelpers looks them up by id, and a workflow instance that starts with the receiver's message.
    /// </summary>
    internal sealed class EngineRun : SendReceiveManager
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so this captures the settings that
        /// were active before the constructor replaces them, and Dispose can restore them.
        /// </summary>
        private readonly FunctionSettings previousSettings = SystemSettings.Instance.FunctionSettings;

        public EngineRun(FunctionSettings settings)
        {
            SystemSettings.Instance.FunctionSettings = settings;
            // The receive loop starts this list for every message.
            FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();
        }

        public WorkflowInstance Receive(IReceiverSetting receiver, string text)
        {
            // The instance id comes from GetNextWorkflowInstanceID for this receiver. The received
            // text becomes the first activity, built with the receiver's own message type and
            // options and tagged with its id, so filters that name that receiver find it.
            var workflowInstance = new WorkflowInstance(receiver.Id, GetNextWorkflowInstanceID(receiver.Id));
            workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage(text, receiver.MessageType, receiver.MessageTypeOptions), receiver.Id);
            return workflowInstance;
        }

        /// <summary>
        /// A sender's message from its template, as Activity.ProcessActivity adds it.
        /// </summary>
        public static void AddSender(WorkflowInstance workflowInstance, ISenderSetting sender, string template)
        {
            workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage(template, sender.MessageType, sender.MessageTypeOptions), sender.Id);
        }

        /// <summary>
        /// Closes the functions and gives back the settings that were there before.
        /// </summary>
        public new void Dispose()
        {
            // Because this method hides Dispose rather than overriding it, it runs only when
            // called through an EngineRun reference; the base cleanup runs first, then the
            // captured settings return.
            base.Dispose();
            SystemSettings.Instance.FunctionSettings = previousSettings;
        }
    }

    public class EngineMessageTests
    {
        public EngineMessageTests()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
        }

        [Fact]
        public void XmlMessageIsReadAndWrittenByPath()
        {
            var message = FunctionHelpers.GetFunctionMessage("<Patient id=\"7\"><Name>Ann</Name><Name>Bo</Name></Patient>", MessageTypes.XML, null);
            Assert.IsType<XMLMessage>(message);
            // Path names match without regard to case, so patient/name[2] finds the second Name
            // element; indexes count from 1, @id reads an attribute, an xpath: prefix passes an
            // XPath expression through, and a path that matches nothing reads as an empty string.
            Assert.Equal("Bo", message.GetValueAtPath("patient/name[2]"));
            Assert.Equal("7", message.GetValueAtPath("/Patient/@id"));
            Assert.Equal("Ann", message.GetValueAtPath("xpath:/Patient/Name[1]"));
            Assert.Equal("", message.GetValueAtPath("Other/Name"));

            message.SetValueAtPath("Patient/Name[2]", "Cy");
            // SetStructureAtPath swaps the whole first Name element for the fragment, while
            // SetValueAtPath above changed only the text of the second.
            message.SetStructureAtPath("Patient/Name[1]", "<Alias>Di</Alias>");
            Assert.Equal("<Patient id=\"7\"><Alias>Di</Alias><Name>Cy</Name></Patient>", message.Text);
        }

        [Fact]
        public void JsonMessageIsReadAndWrittenByPath()
        {
            var message = FunctionHelpers.GetFunctionMessage("{\"patient\":{\"id\":7,\"names\":[{\"family\":\"Ann\"},{\"family\":\"Bo\"}]}}", MessageTypes.JSON, null);
            Assert.IsType<JSONMessage>(message);
            // Names match without regard to case and [2] picks the second array item. A path
            // through the array with no index reads the first item, a newtonsoft: prefix passes a
            // JSONPath query, and an index past the end reads as empty.
            Assert.Equal("Bo", message.GetValueAtPath("/Patient/Names[2]/Family"));
            Assert.Equal("Ann", message.GetValueAtPath("patient/names/family"));
            Assert.Equal("7", message.GetValueAtPath("newtonsoft:$.patient.id"));
            Assert.Equal("", message.GetValueAtPath("/patient/names[3]/family"));

            message.SetValueAtPath("/patient/names[2]/family", "Cy");
            message.SetStructureAtPath("/patient/id", "{\"system\":\"mrn\",\"value\":\"7\"}");
            // The text is parsed again and written without indentation, so the check does not
            // depend on how the message formats its JSON; the numeric id has become an object.
            Assert.Equal("{\"patient\":{\"id\":{\"system\":\"mrn\",\"value\":\"7\"},\"names\":[{\"family\":\"Ann\"},{\"family\":\"Cy\"}]}}", Newtonsoft.Json.Linq.JToken.Parse(message.Text).ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void JsonIsHeldAsXmlWhenTheSharedSettingSaysSo()
        {
            // ProcessJsonAsXML is shared static state, so the finally block turns it off again
            // even when an assertion fails, leaving the other tests with JSONMessage.
            SharedSettings.ProcessJsonAsXML = true;
            try
            {
                var message = FunctionHelpers.GetFunctionMessage("{\"Patient\":{\"@id\":\"7\",\"Name\":[\"Ann\",\"Bo\"]}}", MessageTypes.JSON, null);
                Assert.IsType<JSONMessageAsXMLMessage>(message);
                Assert.Equal("Bo", message.GetValueAtPath("Patient/Name[2]"));
                Assert.Equal("7", message.GetValueAtPath("Patient/@id"));

                message.SetValueAtPath("Patient/Name[2]", "Cy");
                message.SetStructureAtPath("Patient/Name[1]", "{\"Alias\":\"Di\"}");
                // Once Name[1] is replaced, only one Name element is left, so it is written as a
                // plain string rather than an array, and Alias stands where the first Name stood.
                Assert.Equal("{\"Patient\":{\"@id\":\"7\",\"Alias\":\"Di\",\"Name\":\"Cy\"}}", message.Text);

                // A structure of several members takes the place of the one it replaces.
                message.SetStructureAtPath("Patient/Alias", "{\"Given\":\"Di\",\"Family\":\"Ed\"}");
                Assert.Equal("{\"Patient\":{\"@id\":\"7\",\"Given\":\"Di\",\"Family\":\"Ed\",\"Name\":\"Cy\"}}", message.Text);
            }
            finally
            {
                SharedSettings.ProcessJsonAsXML = false;
            }
        }

        [Fact]
        public void CsvMessageIsReadAndWrittenByIndex()
        {
            var message = FunctionHelpers.GetFunctionMessage("7;Ann;Bo", MessageTypes.CSV, new CSVMessageTypeOption { Delimiter = ";" });
            Assert.IsType<CSVMessage>(message);
            // Paths are zero-based field indexes, with or without brackets, so 1 is the second
            // field; index 3 is past the last field and reads as empty.
            Assert.Equal("Ann", message.GetValueAtPath("1"));
            Assert.Equal("Bo", message.GetValueAtPath("[2]"));
            Assert.Equal("", message.GetValueAtPath("3"));
            message.SetValueAtPath("[1]", "Cy");
            // A value that contains the delimiter is quoted when it is written.
            message.SetValueAtPath("2", "D;E");
            Assert.Equal("7;Cy;\"D;E\"", message.Text);

            // Once one field is quoted, every field is.
            var quoted = FunctionHelpers.GetFunctionMessage("7,\"Bo, Jr\",Ann", MessageTypes.CSV, null);
            Assert.Equal("Bo, Jr", quoted.GetValueAtPath("1"));
            quoted.SetValueAtPath("2", "Cy");
            Assert.Equal("\"7\",\"Bo, Jr\",\"Cy\"", quoted.Text);
        }

        [Fact]
        public void CsvQuotedFieldsKeepTheirQuotesAndOtherPathsAreIgnored()
        {
            var message = FunctionHelpers.GetFunctionMessage("7,\"say \"\"hi\"\"\",Ann", MessageTypes.CSV, null);
            // The doubled quotes inside a quoted field read as one quote each, and the written
            // text quotes every field and doubles them again.
            Assert.Equal("say \"hi\"", message.GetValueAtPath("1"));
            Assert.Equal("\"7\",\"say \"\"hi\"\"\",\"Ann\"", message.Text);

            // A path that is not a number reads nothing and writes nothing.
            Assert.Equal("", message.GetValueAtPath("name"));
            message.SetValueAtPath("name", "Bo");
            message.SetStructureAtPath("[name]", "Bo");

            // Quotes inside a written value are doubled and the field is wrapped in quotes, and
            // reading it back gives the value unchanged.
            message.SetValueAtPath("2", "\"Cy\" Jr \"D\"");
            Assert.Equal("\"Cy\" Jr \"D\"", message.GetValueAtPath("2"));
            Assert.Equal("\"7\",\"say \"\"hi\"\"\",\"\"\"Cy\"\" Jr \"\"D\"\"\"", message.Text);

            var semicolons = FunctionHelpers.GetFunctionMessage("7;\"Bo; Jr\";Ann", MessageTypes.CSV, new CSVMessageTypeOption { Delimiter = ";" });
            // The semicolon inside the quoted field does not split it, even though it is the
            // delimiter.
            Assert.Equal("Bo; Jr", semicolons.GetValueAtPath("1"));
            Assert.Equal("\"7\";\"Bo; Jr\";\"Ann\"", semicolons.Text);
        }

        [Fact]
        public void TextAndBinaryMessagesAreTheirWholeText()
        {
            foreach (var type in new[] { MessageTypes.Text, MessageTypes.Binary })
            {
                var message = FunctionHelpers.GetFunctionMessage("QUJD", type, null);
                Assert.IsType(type == MessageTypes.Text ? typeof(TextMessage) : typeof(BinaryMessage), message);
                // Both types report TextWithVariables as their message type. Any path, 1 included,
                // reads or replaces the whole text.
                Assert.Equal(MessageTypes.TextWithVariables, ((FunctionMessage)message).MessageType);
                Assert.Equal("QUJD", message.GetValueAtPath("any/path"));
                message.SetValueAtPath("1", "REVG");
                Assert.Equal("REVG", message.Text);
            }
        }
    }
}
