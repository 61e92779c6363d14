/*
 * Tests the HL7 description data attached to a parsed Message: the name, data type and code table
 * of each part, path and name lookups on the DescriptionManager, and the InDataTable comparer. It
 * also covers highlighter sets, which validate a message and are saved to and loaded from files
 * through the ValidationManager singleton. The sample ADT message is parsed with false as the
 * second Message argument, except where a test passes true to read ValidationResults. The
 * highlighter tests write files under ProgramDataPath and leave the current set changed.
 */
using System;
using System.IO;
using System.Linq;
using DravaZo.MessageFilters;
using DravaZo.MessageHighlighters;
using Xunit;

namespace DravaZo.Tests
{
    public class Hl7DescriptionTests
    {
        /// <summary>
        /// Segments are separated by CR only; PID-5.1 holds two sub-components split by an
        /// ampersand, and PID-8 is F, which other tests replace with X or f.
        /// </summary>
        private const string Adt =
            "MSH|^~\\&|SENDAPP|SENDFAC|RECVAPP|RECVFAC|20240102030405||ADT^A01^ADT_A01|CTRL123|P|2.5.1\r" +
            "EVN|A01|20240102030405\r" +
            "PID|1||111^^^H1^MR||VAN&SMITH^JOHN||19800101|F\r" +
            "PV1|1|I|W1^R1^B1\r";

        public Hl7DescriptionTests()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
        }

        [Fact]
        public void PartsCarryTheirNamesDataTypesAndTableValues()
        {
            var message = new Message(Adt, false);
            var manager = message.DescriptionManager;

            var sex = message.GetPart(new PathSplitter("PID-8"));
            // Paths are written with a hyphen before the field, but the description name uses a
            // dot.
            Assert.Equal("PID.8", sex.GetDescriptionName());
            Assert.Equal("Administrative Sex", sex.Description);
            Assert.Equal("IS", sex.XPart.DataType);
            Assert.Equal("HL70001", sex.DataTableId);
            Assert.Equal("Female", sex.GetCurrentDataTable.Items["F"].Description);
            // The display text joins the code and its table description with a spaced hyphen.
            Assert.Equal("F - Female", manager.GetDataTableDisplayText(sex));

            var identifierType = message.GetPart(new PathSplitter("PID-3.5"));
            Assert.Equal("Identifier Type Code", identifierType.Description);
            Assert.Equal("Medical record number", manager.GetDataTableDescription(identifierType));

            // a sub component is described by the data type of its component (XPN.1 is an FN)
            var prefix = message.GetPart(new PathSplitter("PID-5.1.2"));
            Assert.Equal("Own Surname Prefix", prefix.Description);
            Assert.Equal("FN", prefix.Parent.XPart.DataType);
            Assert.Equal("Admit/visit notification", message.MessageTypeDescription);

            // the part selected in the editor: MSH-9.2 takes the trigger event table
            message.SetCurrentPath(new PathSplitter("MSH-9.2"));
            // UpdateDescriptionManager has to follow SetCurrentPath before the Current properties
            // describe MSH-9.2.
            message.UpdateDescriptionManager();
            Assert.Equal("Message Type", manager.CurrentFieldDescription);
            Assert.Equal("Trigger Event", manager.CurrentPartDescription);
            Assert.Equal("ADT/ACK - Admit/visit notification", manager.CurrentDataTable.Items["A01"].Description);
            // The current message type matches the structure named in MSH-9.3, and its segment
            // list includes segments, such as IN1, that are absent from the sample.
            Assert.Equal("ADT_A01", manager.CurrentMessageType.Name);
            Assert.Contains(manager.SegmentsForCurrentMessageType, s => s.Name == "IN1");
            Assert.StartsWith("The MSH segment", message.CurrentSegmentDocumentation);
        }

        [Fact]
        public void PartsAreFoundByPathAndByName()
        {
            var manager = new Message(Adt, false).DescriptionManager;

            var result = manager.GetPathDescription(new PathSplitter("PID-5.1"));
            // The result keeps the path in hyphen form, gives both the field and the part, and
            // lists the part's children with their full paths.
            Assert.Equal("PID-5.1", result.Path);
            Assert.Equal("Patient Name", result.Field.Description);
            Assert.Equal("Family Name", result.Part.Description);
            Assert.Equal("PID-5.1.1", result.Children[0].Path);
            Assert.Equal("Surname", result.Children[0].Description);
            // A bare segment path lists one child for each field the PID definition has.
            Assert.Equal(39, manager.GetPathDescription(new PathSplitter("PID")).Children.Count);
            // An unknown segment gives null rather than an empty result.
            Assert.Null(manager.GetPathDescription(new PathSplitter("ZZZ-1")));

            // a segment that no message type loaded is searched too
            var found = manager.FindPartsByName("administrative sex");
            Assert.Contains(found, f => f.Path == "PID-8" && f.Type == "Field");
            // The name search ignores case and returns every part with that name.
            Assert.Contains(found, f => f.Path == "NK1-15");
        }

        [Fact]
        public void InDataTableFilterLooksUpThePartsTable()
        {
            // InDataTable holds when the part's text is one of the codes in the part's table.
            var filter = new StringMessageFilter { Path = "PID-8", Comparer = StringMessageFilterComparers.InDataTable };
            var female = new Message(Adt, false);
            var unknownCode = new Message(Adt.Replace("|F\r", "|X\r"), false);
            var lowerCase = new Message(Adt.Replace("|F\r", "|f\r"), false);

            Assert.True(filter.Compare(female.GetPart(filter.PathSplitter)));
            Assert.False(filter.Compare(unknownCode.GetPart(filter.PathSplitter)));
            // The table lookup ignores case until CaseSensitive is set.
            Assert.True(filter.Compare(lowerCase.GetPart(filter.PathSplitter)));
            filter.CaseSensitive = true;
            Assert.False(filter.Compare(lowerCase.GetPart(filter.PathSplitter)));

            // a part without a table never matches, even with Not; plain text from a workflow is refused
            filter.Not = true;
            // X is not in the table, so with Not the filter holds.
            Assert.True(filter.Compare(unknownCode.GetPart(filter.PathSplitter)));
            Assert.False(filter.Compare(female.GetPart(new PathSplitter("PID-5.2"))));
            Assert.Throws<Exception>(() => filter.Compare("F"));
        }

        [Fact]
        public void HighlighterSetValidatesAShownMessage()
        {
            // ValidationManager is shared, so the set saved here becomes the current set that
            // later messages built with true are validated against.
            var validation = ValidationManager.Instance;
            var notCoded = new StringMessageFilter { Path = "PID-8", Comparer = StringMessageFilterComparers.InDataTable, Not = true };
            var set = new HighlightersCollection { Name = "CodedSex", Description = "Sex is coded" };
            // The condition holds when PID-8 is not a code in its table, and InvalidatesMessage
            // turns that match into a validation result.
            set.Highlighters.Add(new MessageHighlighter { Path = notCoded.PathSplitter, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = notCoded });
            validation.CurrentHighlightersCollection = set;
            validation.SaveHighlighters();

            var invalid = new Message(Adt.Replace("|F\r", "|X\r"), true);
            // With X in PID-8 the highlighter matches once, and the single result carries the path
            // and the field description.
            var result = Assert.Single(invalid.ValidationResults);
            Assert.Equal("PID-8", result.Path);
            Assert.Equal("Administrative Sex", result.FieldName);
            Assert.False(invalid.IsValid);
            Assert.False(validation.IsMessageValid(invalid));

            var valid = new Message(Adt, true);
            Assert.Empty(valid.ValidationResults);
            Assert.True(valid.IsValid);

            // the saved set is read back from its file
            Assert.Contains(validation.LoadAllHighlighterSets(), s => s.Name == "CodedSex" && s.Highlighters.Single().MessageFilter is StringMessageFilter);
        }

        [Fact]
        public void HighlighterSetsAreListedBesideOtherFilesAndDeletedByChoice()
        {
            var validation = ValidationManager.Instance;
            var folder = Path.Combine(TestEnvironment.ProgramDataPath, "AppData", "DravaZo", "Highlighters");
            // Each saved set becomes the current set and is written as a .dat file named after it;
            // ZZZ-1 matches no segment, so these sets never mark anything.
            void Save(string name, string description)
            {
                var never = new StringMessageFilter { Path = "ZZZ-1", Comparer = StringMessageFilterComparers.Equals, Value = "never" };
                var set = new HighlightersCollection { Name = name, Description = description };
                set.Highlighters.Add(new MessageHighlighter { Path = never.PathSplitter, ColorName = "Green", MessageFilter = never });
                validation.CurrentHighlightersCollection = set;
                validation.SaveHighlighters();
            }
            Save("KeepFirst", "A first");
            Save("DropSecond", "B second");
            Save("ActiveThird", "C third");
            // A file that is not a set is put in the folder, and the listing below must still
            // return the saved sets.
            File.WriteAllText(Path.Combine(folder, "ReadMe.txt"), "not a set");

            var sets = validation.LoadAllHighlighterSets();
            Assert.Contains(sets, s => s.Name == "ActiveThird");

            // the chosen set's file goes, not the active set's; the first set left becomes the active one
            validation.DeleteHighlighterSet(sets.Single(s => s.Name == "DropSecond"));
            Assert.False(File.Exists(Path.Combine(folder, "DropSecond.dat")));
            Assert.True(File.Exists(Path.Combine(folder, "ActiveThird.dat")));
            // ActiveThird was current after the last save, yet after the delete KeepFirst is
            // current, both in the manager and in the stored setting, and MessageHighlighters
            // holds that set's highlighters.
            Assert.Equal("KeepFirst", validation.CurrentHighlightersCollection.Name);
            Assert.Equal("KeepFirst", DravaZo.Workflow.Properties.Settings.Default.CurrentMessageHighlighters);
            Assert.Equal(validation.CurrentHighlightersCollection.Highlighters, validation.MessageHighlighters);
        }
    }
}
