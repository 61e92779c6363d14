/*
 * Checks that workflow settings survive a round trip: export to a JSON or binary workflow file and
 * import, reading JSON whose type names come from other runtimes and assembly names, and saving
 * and loading FunctionSettings. CreateWorkflow builds one receiver whose sender refers to a filter
 * and a transformer by id, and AssertSameWorkflow checks a read-back copy against it by ids and a
 * few fields. Before collecting or adding settings the tests make the settings in use current in
 * SystemSettings.Instance.FunctionSettings; the import test shows an id lookup then finds the
 * imported filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.EditorSendingBehaviours;
using DravaZo.Functions.Settings.Filters;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.MessageFilters;
using DravaZo.Workflow;
using DravaZo.Workflow.MessageTypeOptions;
using Xunit;

namespace DravaZo.Tests
{
    using FunctionSettings = DravaZo.Functions.FunctionSettings;

    public class WorkflowFileTests
    {
        public WorkflowFileTests()
        {
            // Makes sure the engine's environment singleton points at the shared temp folder
            // before any settings are built or saved.
            Assert.NotNull(TestEnvironment.ProgramDataPath);
        }

        /// <summary>
        /// A directory scan that writes each message to a CSV file through a filter and a transformer.
        /// </summary>
        private static FunctionSettings CreateWorkflow(string applicationName)
        {
            var filter = new FilterHostSetting { Name = "Only A01", Filters = new List<MessageFilter> { new StringMessageFilter { Path = "MSH-9.2", Comparer = StringMessageFilterComparers.Equals, Value = "A01" } } };
            var transformer = new TransformerSetting { Name = "Family name" };
            transformer.Transformers.Add(new CreateMappingTransformerAction { FromPath = "PID-5.1", ToPath = "1", ToType = MessageTypes.CSV });
            // The sender refers to the filter and transformer only by id, so a round trip must
            // keep those ids for the links to hold.
            var sender = new FileWriterSenderSetting { Name = "Write", FilePathToWrite = "/tmp/out.csv", MessageType = MessageTypes.CSV, MessageTypeOptions = new CSVMessageTypeOption { Delimiter = ";", Header = "name" }, MessageTemplate = "${PID-5.1}", Filters = filter.Id, Transformers = transformer.Id };
            var receiver = new DirectoryScanReceiverSetting { Name = "Scan", DirectoryPath = "/tmp/in" };
            // The receiver's Activities list ties it to the sender; exporting from the receiver
            // collects the sender, filter and transformer reached from it.
            receiver.Activities.Add(sender.Id);

            var functionSettings = new FunctionSettings { ApplicationName = applicationName };
            functionSettings.ReceiverSettings.Add(receiver);
            functionSettings.SenderSettings.Add(sender);
            functionSettings.FilterSettings.Add(filter);
            functionSettings.TransformerSettings.Add(transformer);
            return functionSettings;
        }

        private static void AssertSameWorkflow(FunctionSettings expected, FunctionSettings actual)
        {
            // Ids are compared instead of references because read-back settings are new objects;
            // Assert.Single also proves nothing was duplicated or added.
            var receiver = Assert.IsType<DirectoryScanReceiverSetting>(Assert.Single(actual.ReceiverSettings));
            Assert.Equal(expected.ReceiverSettings[0].Id, receiver.Id);
            Assert.Equal("/tmp/in", receiver.DirectoryPath);
            Assert.Equal(expected.SenderSettings[0].Id, Assert.Single(receiver.Activities));

            var sender = Assert.IsType<FileWriterSenderSetting>(Assert.Single(actual.SenderSettings));
            Assert.Equal("${PID-5.1}", sender.MessageTemplate);
            Assert.Equal(";", Assert.IsType<CSVMessageTypeOption>(sender.MessageTypeOptions).Delimiter);
            Assert.Equal(expected.FilterSettings[0].Id, sender.Filters);
            Assert.Equal(expected.TransformerSettings[0].Id, sender.Transformers);

            var filter = Assert.IsType<FilterHostSetting>(Assert.Single(actual.FilterSettings));
            var messageFilter = Assert.IsType<StringMessageFilter>(Assert.Single(filter.Filters));
            Assert.Equal("MSH-9.2", messageFilter.Path);
            Assert.Equal("A01", messageFilter.Value);

            var transformer = Assert.IsType<TransformerSetting>(Assert.Single(actual.TransformerSettings));
            var mapping = Assert.IsType<CreateMappingTransformerAction>(Assert.Single(transformer.Transformers));
            Assert.Equal("PID-5.1", mapping.FromPath);
            Assert.Equal(MessageTypes.CSV, mapping.ToType);
        }

        [Fact]
        public void WorkflowExportedAndImportedReadsBackTheSameSettings()
        {
            var exported = CreateWorkflow("WorkflowFileExport");
            SystemSettings.Instance.FunctionSettings = exported;
            var pattern = Setting.GetAllSettingInstances(exported.ReceiverSettings[0]);
            byte[] file;
            // The stream is cast to MemoryStream to copy its bytes out.
            using (var stream = (MemoryStream)WorkflowFile.CreateWorkflowFileJSONStream(pattern, "exported"))
            {
                file = stream.ToArray();
            }

            var workflowFile = WorkflowFile.GetWorkflowFile(file);
            // The file's Name is the receiver's name and its WorkflowId the receiver's id as text.
            Assert.Equal("Scan", workflowFile.Name);
            Assert.Equal(exported.ReceiverSettings[0].Id.ToString(), workflowFile.WorkflowId);

            // As the host saves an imported workflow: each setting goes to the collection of its kind.
            var imported = new FunctionSettings { ApplicationName = "WorkflowFileImport" };
            SystemSettings.Instance.FunctionSettings = imported;
            foreach (var setting in workflowFile.WorkflowPattern)
            {
                // GetSettingsCollection picks the current settings' list for each setting's kind,
                // which is why the imported settings are made current first.
                FunctionHelpers.GetSettingsCollection(setting).Add(setting);
            }
            AssertSameWorkflow(exported, imported);
            // An id lookup now returns the imported filter object, showing the filter kept its id.
            Assert.Same(imported.FilterSettings[0], FunctionHelpers.GetFilterSettingById(exported.FilterSettings[0].Id));
            // No setting was put in the activity collection.
            Assert.Empty(imported.ActivitySettings);
        }

        [Fact]
        public void BinaryWorkflowFilesAreReadWhenTheyHoldOnlyWorkflowTypes()
        {
            var exported = CreateWorkflow("WorkflowFileBinary");
            ((CreateMappingTransformerAction)exported.TransformerSettings[0].Transformers[0]).ToNamespaces = new Dictionary<string, string> { { "p", "urn:p" } };
            SystemSettings.Instance.FunctionSettings = exported;
            var pattern = Setting.GetAllSettingInstances(exported.ReceiverSettings[0]);

            var workflowFile = WorkflowFile.GetWorkflowFile(((MemoryStream)WorkflowFile.CreateWorkflowFileBinaryStream(pattern)).ToArray());
            var imported = new FunctionSettings { ApplicationName = "WorkflowFileBinaryImport" };
            SystemSettings.Instance.FunctionSettings = imported;
            foreach (var setting in workflowFile.WorkflowPattern)
            {
                FunctionHelpers.GetSettingsCollection(setting).Add(setting);
            }
            AssertSameWorkflow(exported, imported);
            Assert.Equal("urn:p", ((CreateMappingTransformerAction)imported.TransformerSettings[0].Transformers[0]).ToNamespaces["p"]);

            // A filter value of a type that no workflow holds stops the read.
            ((StringMessageFilter)exported.FilterSettings[0].Filters[0]).Value = new Version(1, 0);
            var file = ((MemoryStream)WorkflowFile.CreateWorkflowFileBinaryStream(pattern)).ToArray();
            // Writing succeeds but reading throws, so a binary file holding a type outside the
            // workflow types is refused on load.
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => WorkflowFile.GetWorkflowFile(file));
        }

        [Fact]
        public void TypeNamesWrittenByOtherRuntimesAndAssemblyNamesAreRead()
        {
            // The list types are named in System.Private.CoreLib with element interfaces in the
            // DravaZo assembly, while TransformerSetting is named in DravaZo.Workflow; all must
            // resolve to the loaded types.
            var json = @"{ ""Name"": ""Old"", ""WorkflowPattern"": {
                ""$type"": ""System.Collections.Generic.List`1[[DravaZo.Functions.Settings.ISetting, DravaZo]], System.Private.CoreLib"",
                ""$values"": [ { ""$type"": ""DravaZo.Functions.Settings.TransformerSetting, DravaZo.Workflow"", ""Name"": ""T"", ""Transformers"": {
                    ""$type"": ""System.Collections.Generic.List`1[[DravaZo.Functions.Settings.ITransformerAction, DravaZo]], System.Private.CoreLib"",
                    ""$values"": [ { ""$type"": ""DravaZo.Functions.Settings.CommentTransformerAction, DravaZo"", ""Comment"": ""kept"" } ] } } ] } }";

            var workflowFile = WorkflowFile.GetWorkflowFileFromJsonString(json);

            var transformer = Assert.IsType<TransformerSetting>(Assert.Single(workflowFile.WorkflowPattern));
            // The nested comment action is read back with its text.
            Assert.Equal("kept", Assert.IsType<CommentTransformerAction>(Assert.Single(transformer.Transformers)).Comment);
        }

        [Fact]
        public void FunctionSettingsSavedAndLoadedReadBackTheirInterfaceTypedCollections()
        {
            var saved = CreateWorkflow("FunctionSettingsRoundTrip");
            // Editor sending behaviours and source providers are collections typed by interface,
            // each holding a subclass whose own field is checked after loading.
            saved.EditorSendingBehaviourSettings.Add(new HL7V2MLLPEditorSendingBehaviourSetting { Name = "Send", Port = 2575 });
            saved.SourceProviderSettings.Add(new DirectoryScanSourceProviderSetting { Name = "Folder", DirectoryPath = "/tmp/send", LineSeperator = LineSeperators.lf });
            saved.Save();

            // Load takes the application name that Save used.
            var loaded = FunctionSettings.Load("FunctionSettingsRoundTrip");

            AssertSameWorkflow(saved, loaded);
            Assert.Equal(2575, Assert.IsType<HL7V2MLLPEditorSendingBehaviourSetting>(Assert.Single(loaded.EditorSendingBehaviourSettings)).Port);
            Assert.Equal(LineSeperators.lf, Assert.IsType<DirectoryScanSourceProviderSetting>(Assert.Single(loaded.SourceProviderSettings)).LineSeperator);
        }
    }
}
