using System;
using System.Collections.Generic;
using System.IO;
using DravaZo.Functions;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.GlobalVariables;
using Xunit;

namespace DravaZo.Tests
{
    using FunctionSettings = DravaZo.Functions.FunctionSettings;

    /// <summary>
    /// Each test gets its own run and workflow instance from the constructor, and Dispose ends the
    /// run, so no test sees another's variables.
    /// </summary>
    public class VariableTests : IDisposable
    {
        private readonly DirectoryScanReceiverSetting receiver = new DirectoryScanReceiverSetting { Name = "Scan", MessageType = MessageTypes.XML };
        private readonly EngineRun run;
        private readonly WorkflowInstance workflowInstance;

        public VariableTests()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
            var settings = new FunctionSettings { ApplicationName = "VariableTests" };
            settings.ReceiverSettings.Add(receiver);
            run = new EngineRun(settings);
            // The received message already holds an escaped ampersand.
            // ActivityBindingsAndSystemVariables expects XMLEncode of the binding to escape it a
            // second time.
            workflowInstance = run.Receive(receiver, "<Name>Ann &amp; Bo</Name>");
        }

        public void Dispose()
        {
            run.Dispose();
        }

        [Fact]
        public void VariablesAreReplacedWithTheirFormattedValues()
        {
            // The lookup key is the value after Trim and UpperCase, so " f " reaches the table as
            // "F".
            LookupTables.LookupTables.Instance.AddLookupTable("VariableSexes", new Dictionary<string, string> { { "F", "Female" } });
            workflowInstance.SetVariable("Family", "mcdonald");
            workflowInstance.SetVariable("sex", " f ");
            workflowInstance.SetVariable("Amount", "3.5");

            // Variable names match in any case (family, FAMILY, Sex), and options apply left to
            // right. "mcdonald" upper-cased is "MCDONALD", and truncated to 3 it is "MCD". "3.5"
            // with ".5" removed is "3", and padded to 5 it is "00003". A variable never set leaves
            // its token as written.
            Assert.Equal("McDonald|MCD|Female|00003|3.50|${Missing}",
                workflowInstance.ProcessVariables("${family:McNameCase}|${FAMILY:UpperCase:Truncate(3)}|${Sex:Trim:UpperCase:Lookup(VariableSexes)}|${Amount:Remove(.5):Padding(5)}|${Amount:0.00}|${Missing}"));
        }

        [Fact]
        public void GlobalVariablesKeepTheirValuesInFiles()
        {
            var globals = GlobalVariables.GlobalVariables.Instance;
            var file = Path.Combine(TestEnvironment.ProgramDataPath, "Landario", "GlobalVariables", "ApiKey.txt");
            // With file storage the value is on disk as soon as the definition is added, and
            // ${apikey} finds it whatever the case of the name.
            globals.AddOrEditGlobalVariableDefinition("ApiKey", StorageLocations.File, false, "k1");
            try
            {
                Assert.Equal("k1", File.ReadAllText(file));
                Assert.Equal("key k1", workflowInstance.ProcessVariables("key ${apikey}"));

                // Setting a global through a workflow instance writes through to its file.
                workflowInstance.SetVariable("apiKey", "k2");
                Assert.Equal("k2", File.ReadAllText(file));
                Assert.Equal("k2", workflowInstance.GetVariable("APIKEY"));
            }
            finally
            {
                // Global definitions outlive the test, so each one is removed even when an
                // assertion fails.
                globals.RemoveGlobalVariableDefinition("ApiKey");
            }
        }

        [Fact]
        public void AGlobalVariableMovedOutOfTheVaultKeepsTheValueGiven()
        {
            var globals = GlobalVariables.GlobalVariables.Instance;
            globals.AddOrEditGlobalVariableDefinition("Region", StorageLocations.AzureVault, false, null);
            try
            {
                // Moving the definition out of the vault keeps the value passed here, not the null
                // it was created with.
                globals.AddOrEditGlobalVariableDefinition("Region", StorageLocations.File, false, "north");

                Assert.Equal("north", globals.GetValue("Region"));
            }
            finally
            {
                globals.RemoveGlobalVariableDefinition("Region");
            }
        }

        [Fact]
        public void FormatOptionsFollowTheirRules()
        {
            workflowInstance.SetVariable("Text", "a,b,c");
            workflowInstance.SetVariable("Born", "198002291230");

            // Replace splits its arguments at the first comma. Replace(,,;) turns "," into ";",
            // and Replace(b,b,c) turns "b" into "b,c". TruncateWithDotDotDot(4) counts the dots:
            // "a..." is 4 characters.
            Assert.Equal("a;b;c|a,b,c,c|a...", workflowInstance.ProcessVariables("${Text:Replace(,,;)}|${Text:Replace(b,b,c)}|${Text:TruncateWithDotDotDot(4)}"));
            // A bare digit string is read as a date and time and reformatted with a .NET format
            // string.
            Assert.Equal("1980-02-29 12:30", workflowInstance.ProcessVariables("${Born:yyyy-MM-dd HH:mm}"));

            workflowInstance.SetVariable("Query", "a&b=c/d e");
            // URLEncode escapes &, = and /, and writes the space as %20 rather than +.
            Assert.Equal("q=a%26b%3Dc%2Fd%20e", workflowInstance.ProcessVariables("q=${Query:URLEncode}"));

            // A lookup that gives nothing for a code is not padded: the token stays, as for a missing variable.
            LookupTables.LookupTables.Instance.AddLookupTable("VariableCodes", new Dictionary<string, string> { { "1", "One" } });
            // With ReturnNull, a code that is not in the table yields no value rather than the
            // code itself.
            LookupTables.LookupTables.Instance.GetLookupTable("VariableCodes").MissingHandlerType = LookupTables.MissingHandlerTypes.ReturnNull;
            workflowInstance.SetVariable("Code", "2");
            Assert.Equal("[${Code:Lookup(VariableCodes):Padding(3)}]", workflowInstance.ProcessVariables("[${Code:Lookup(VariableCodes):Padding(3)}]"));
        }

        [Fact]
        public void ActivityBindingsAndSystemVariables()
        {
            // The receiver's Id followed by " inbound" binds to the received message text.
            Assert.Equal("&lt;Name&gt;Ann &amp;amp; Bo&lt;/Name&gt;", workflowInstance.GetVariable(receiver.Id + " inbound:XMLEncode"));
            // CurrentDateTime is given as 14 digits with no separators.
            Assert.Matches("^[0-9]{14}$", workflowInstance.GetVariable("CurrentDateTime"));
            Assert.Equal(DateTime.Now.Year.ToString(), workflowInstance.GetVariable("ReceivedDate:yyyy"));

            // Setting WorkflowError marks the instance errored. Reading it back gives "True"
            // whatever the case of the name or of the value set.
            workflowInstance.SetVariable("WorkflowError", "true");
            Assert.True(workflowInstance.HasErrored);
            Assert.Equal("True", workflowInstance.GetVariable("workflowerror"));
        }
    }
}
