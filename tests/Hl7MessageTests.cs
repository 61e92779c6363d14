/*
 * Exercises the HL7 v2 message model: text is parsed into an HL7V2MessageType by
 * FunctionHelpers.GetFunctionMessage, then parts are read and written by paths such as OBX[2]-5 or
 * PID-3[2].4, segments are added and removed, and accept, reject and error replies are built. The
 * lower-level Message class is tested through StringMessageUpdater and through static readers that
 * work on raw text without building a message. PathSplitter is the parser both layers share for
 * the path syntax. Each test parses its own copy of the constant Adt sample, so edits made in one
 * test never reach another.
 */
using System.Linq;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.MessageUpdaters;
using Xunit;

namespace DravaZo.Tests
{
    public class Hl7MessageTests
    {
        /// <summary>
        /// Segments are separated by \r, as HL7 v2 requires. MSH-3 to MSH-6 hold the sender and
        /// receiver that the reply test expects to see swapped, and MSH-10 holds the control id
        /// CTRL123. PID-3 has two repeats split by ~, and the two OBX segments let tests reach the
        /// second one by index.
        /// </summary>
        private const string Adt =
            "MSH|^~\\&|SENDAPP|SENDFAC|RECVAPP|RECVFAC|20240102030405||ADT^A01|CTRL123|P|2.5.1\r" +
            "PID|1||111^^^H1~222^^^H2||SMITH^JOHN||19800101|M\r" +
            "OBX|1|ST|CODE1||first\r" +
            "OBX|2|ST|CODE2||second\r";

        /// <summary>
        /// xUnit builds a new instance for each test, so this check runs before every test and
        /// fails the test when TestEnvironment.ProgramDataPath is null.
        /// </summary>
        public Hl7MessageTests()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
        }

        /// <summary>
        /// The cast throws InvalidCastException if the factory returns some other message type for
        /// the HL7V2 kind. The third argument is always passed as null here.
        /// </summary>
        private static HL7V2MessageType Parse(string text)
        {
            return (HL7V2MessageType)FunctionHelpers.GetFunctionMessage(text, MessageTypes.HL7V2, null);
        }

        /// <summary>
        /// Paths are one-based. PID-5.1 is component 1 of field 5, and OBX[2]-5 is field 5 of the
        /// second OBX segment. A field past the end of the segment, such as PID-30, reads as an
        /// empty string rather than null.
        /// </summary>
        [Fact]
        public void FactoryParsesHL7V2AndReadsByPath()
        {
            var message = FunctionHelpers.GetFunctionMessage(Adt, MessageTypes.HL7V2, null);

            Assert.IsType<HL7V2MessageType>(message);
            Assert.True(((HL7V2MessageType)message).IsWellFormed);
            Assert.Equal("SMITH", message.GetValueAtPath("PID-5.1"));
            Assert.Equal("CTRL123", message.GetValueAtPath("MSH-10"));
            Assert.Equal("second", message.GetValueAtPath("OBX[2]-5"));
            Assert.Equal("", message.GetValueAtPath("PID-30"));
        }

        /// <summary>
        /// The header defines the separators itself: the character after MSH is the field separator
        /// (#), and MSH-2 lists the component (@), repeat, escape and subcomponent characters.
        /// MSH-1 is the field separator itself, so APP is MSH-3 and FAC is MSH-4.
        /// </summary>
        [Fact]
        public void MshSeparatorsAndEscapesAreReadFromTheHeader()
        {
            var message = Parse("MSH#@~\\&#APP#FAC\rPID#1##ID1##SMITH@JOHN\\T\\JAMES@\\F\\X\r");

            Assert.Equal("#", message.GetValueAtPath("MSH-1"));
            Assert.Equal("@~\\&", message.GetValueAtPath("MSH-2"));
            Assert.Equal("FAC", message.GetValueAtPath("MSH-4"));
            // GetValueAtPath unescapes, so \T\ becomes the declared subcomponent character &.
            // GetStructureAtPath on the next line returns the same component still escaped.
            Assert.Equal("JOHN&JAMES", message.GetValueAtPath("PID-5.2"));
            Assert.Equal("JOHN\\T\\JAMES", message.GetStructureAtPath("PID-5.2"));
            Assert.Equal("|X", message.GetValueAtPath("PID-5.3"));
            // a field without components is its own first component
            Assert.Equal("ID1", message.GetValueAtPath("PID-3.1"));
        }

        /// <summary>
        /// Writing past the end of a segment pads it with empty parts. PID ends at field 8, so
        /// PID-12 adds three empty fields and then GB. PID-20.2 adds fields 13 to 19 and writes ^X,
        /// leaving component 1 empty.
        /// </summary>
        [Fact]
        public void WritingCreatesMissingPartsAndEncodesTheValue()
        {
            var message = Parse(Adt);

            // SetValueAtPath escapes the value, so the text holds A\T\B while the next read gives
            // back A&B.
            message.SetValueAtPath("PID-5.3", "A&B");
            message.SetValueAtPath("PID-12", "GB");
            message.SetValueAtPath("PID-20.2", "X");
            // A segment type that is not in the message is appended as a new segment with empty
            // fields 1 and 2. Writing OBX[4] when only two OBX segments exist also creates a blank
            // third one.
            message.SetValueAtPath("ZZZ-3", "new");
            message.SetValueAtPath("OBX[4]-5", "fourth");

            Assert.Equal("A&B", message.GetValueAtPath("PID-5.3"));
            Assert.Contains("PID|1||111^^^H1~222^^^H2||SMITH^JOHN^A\\T\\B||19800101|M||||GB||||||||^X\r", message.Text);
            Assert.Contains("\rZZZ|||new", message.Text);
            Assert.Equal("fourth", message.GetValueAtPath("OBX[4]-5"));
            Assert.Equal("", message.GetValueAtPath("OBX[3]-5"));
            // After the writes there are four OBX segments and one ZZZ segment, so the sum is 4 +
            // 1 = 5.
            Assert.Equal(5, message.GetSegments("OBX").Count + message.GetSegments("ZZZ").Count);
            Assert.Equal("SMITH", message.GetValueAtPath("PID-5.1"));
        }

        /// <summary>
        /// An unindexed field path reads its first repeat, so PID-3.1 gives 111.
        /// GetRelatedRepeatFields returns every repeat of the field, in order.
        /// </summary>
        [Fact]
        public void RepeatsAreReadWrittenAndReplaced()
        {
            var message = Parse(Adt);

            Assert.Equal("111", message.GetValueAtPath("PID-3.1"));
            Assert.Equal("H2", message.GetValueAtPath("PID-3[2].4"));
            var repeats = ((IHL7Field)message.GetPart("PID-3")).GetRelatedRepeatFields();
            Assert.Equal(new[] { "111^^^H1", "222^^^H2" }, repeats.Select(f => f.Text));

            // Only two repeats exist, so writing repeat 4 inserts an empty third repeat; that is
            // why the text shows ~~444.
            message.SetValueAtPath("PID-3[4]", "444");
            Assert.Contains("|111^^^H1~222^^^H2~~444|", message.Text);
            Assert.Equal("444", message.GetValueAtPath("PID-3[4]"));

            // setting the whole field replaces all its repeats
            message.SetStructureAtPath("PID-3", "999^^^H9");
            Assert.Contains("PID|1||999^^^H9||SMITH", message.Text);
            // Once the whole field is replaced, the old second repeat no longer exists, and
            // GetPart returns null rather than an empty part.
            Assert.Null(message.GetPart("PID-3[2]"));
        }

        /// <summary>
        /// AddSegment appends after the last segment. TrimEnd is needed because the text may end
        /// with a trailing \r.
        /// </summary>
        [Fact]
        public void SegmentsAreAddedAndRemoved()
        {
            var message = Parse(Adt);

            message.AddSegment("NTE|1||a note");
            Assert.Equal("a note", message.GetValueAtPath("NTE-3"));
            Assert.EndsWith("\rNTE|1||a note", message.Text.TrimEnd('\r'));

            // GetSegment("OBX") gives the first OBX, so removing it leaves the former second OBX
            // as the only one, and an unindexed OBX-5 now resolves to it.
            message.RemoveSegment(message.GetSegment("OBX"));
            var obx = message.GetSegments("OBX");
            Assert.Single(obx);
            Assert.Equal("second", message.GetValueAtPath("OBX-5"));
            Assert.DoesNotContain("first", message.Text);
        }

        /// <summary>
        /// The reply swaps addresses: its MSH-3/4 take the inbound MSH-5/6, and its MSH-5/6 take
        /// the inbound MSH-3/4. MSA-2 echoes the inbound control id. MSA-1 is AA for accept, AR for
        /// reject and AE for error.
        /// </summary>
        [Fact]
        public void AckAndNakAnswerTheSenderWithTheControlId()
        {
            var message = Parse(Adt);

            var ack = (HL7V2MessageType)message.GenerateAcceptMessage((IReceiverWithResponseSetting)null);
            Assert.Equal("RECVAPP", ack.GetValueAtPath("MSH-3"));
            Assert.Equal("RECVFAC", ack.GetValueAtPath("MSH-4"));
            Assert.Equal("SENDAPP", ack.GetValueAtPath("MSH-5"));
            Assert.Equal("SENDFAC", ack.GetValueAtPath("MSH-6"));
            Assert.Equal("ACK", ack.GetValueAtPath("MSH-9.1"));
            Assert.Equal("AA", ack.GetValueAtPath("MSA-1"));
            Assert.Equal("CTRL123", ack.GetValueAtPath("MSA-2"));
            // the inbound message is left as it was
            Assert.Equal("SENDAPP", message.GetValueAtPath("MSH-3"));
            // a second reply to the same message is addressed the same way
            var again = message.GenerateErrorMessage("again");
            Assert.Equal("RECVAPP", again.GetValueAtPath("MSH-3"));
            Assert.Equal("SENDAPP", again.GetValueAtPath("MSH-5"));

            var nak = Parse(Adt).GenerateRejectMessage("rejected");
            Assert.Equal("AR", nak.GetValueAtPath("MSA-1"));
            Assert.Equal("rejected", nak.GetValueAtPath("MSA-3"));

            // The error text contains a \r\n break, and the test expects MSA-3 to hold only the
            // text after it.
            var error = Parse(Adt).GenerateErrorMessage("first line\r\nlast line");
            Assert.Equal("AE", error.GetValueAtPath("MSA-1"));
            Assert.Equal("last line", error.GetValueAtPath("MSA-3"));

            // A message without an MSH segment is not well formed, yet an error reply can still be
            // built from it. That reply reports the missing header in ERR-1.
            var noHeader = Parse("PID|1||X");
            Assert.False(noHeader.IsWellFormed);
            var noHeaderError = noHeader.GenerateErrorMessage((IReceiverWithResponseSetting)null);
            Assert.Equal("AE", noHeaderError.GetValueAtPath("MSA-1"));
            Assert.Contains("Could not find MSH segment", noHeaderError.GetValueAtPath("ERR-1"));
        }

        /// <summary>
        /// Message is built from the raw text with false as its second argument. The updater
        /// replaces only the characters of the target part, so the whole text equals Adt with
        /// exactly the two substitutions. PID-40 lies beyond the segment and leaves the text
        /// untouched instead of padding it, unlike SetValueAtPath above.
        /// </summary>
        [Fact]
        public void StringMessageUpdaterReplacesThePartInPlace()
        {
            var message = new Message(Adt, false);

            new StringMessageUpdater { Path = new PathSplitter("PID-5.2"), ToValue = "JANE" }.Update(message);
            new StringMessageUpdater { Path = new PathSplitter("OBX[2]-5"), ToValue = "changed" }.Update(message);
            new StringMessageUpdater { Path = new PathSplitter("PID-40"), ToValue = "never" }.Update(message);

            Assert.Equal(Adt.Replace("SMITH^JOHN", "SMITH^JANE").Replace("||second", "||changed"), message.Text);
            Assert.Equal("JANE", message.GetPartText(new PathSplitter("PID-5.2")));
        }

        /// <summary>
        /// The trailing ^ added to PID-5 is still there in the field's ToString output, so the text
        /// comes back as it stands in the message rather than being rebuilt from its components.
        /// </summary>
        [Fact]
        public void FieldsGiveBackTheirText()
        {
            var message = new Message(Adt.Replace("SMITH^JOHN", "SMITH^JOHN^"), false);

            var sex = (Field)message.GetPart(new PathSplitter("PID-8"));
            sex.Load();
            Assert.Equal("M", sex.ToString());
            Assert.Equal("SMITH^JOHN^", message.GetPart(new PathSplitter("PID-5")).ToString());
        }

        /// <summary>
        /// These static readers take a string and a path without building a Message. No repeat
        /// index and [1] both select the first repeat. A repeat that does not exist returns null,
        /// not an empty string.
        /// </summary>
        [Fact]
        public void ValuesAreReadFromTheRawTextByRepeat()
        {
            const string obx = "MSH|^~\\&|A\rOBX|1||a^1~b^2\rOBX|2||c^3~d^4\r";

            Assert.Equal("H1", Message.GetValueWithoutIndexing(Adt, new PathSplitter("PID-3.4")));
            Assert.Equal("H1", Message.GetValueWithoutIndexing(Adt, new PathSplitter("PID-3[1].4")));
            Assert.Equal("111^^^H1", Message.GetValueWithoutIndexing(Adt, new PathSplitter("PID-3[1]")));
            Assert.Null(Message.GetValueWithoutIndexing(Adt, new PathSplitter("PID-5[2]")));
            // The IncludeRepeats variant collects the value from every matching segment: repeat 2
            // of OBX-3 is b^2 in the first OBX and d^4 in the second.
            Assert.Equal(new[] { "b^2", "d^4" }, Message.GetValueWithoutIndexingIncludeRepeats(obx, new PathSplitter("OBX-3[2]")));
            Assert.Equal(new[] { "2", "4" }, Message.GetValueWithoutIndexingIncludeRepeats(obx, new PathSplitter("OBX-3[2].2")));
            // a short line padded with spaces is no segment
            Assert.Equal("X", Message.GetValueWithoutIndexing("MSH|^~\\&|A\rAB   \rPID|1||X", new PathSplitter("PID-3")));
        }

        /// <summary>
        /// Positions are offsets into the original text, so each \r\n pair and the blank line
        /// count. In the text below, X sits at index 21 and Y at index 23.
        /// </summary>
        [Fact]
        public void PartsArePlacedInTheTextWhateverTheLineBreaks()
        {
            const string text = "MSH|^~\\&|A\r\n\r\nPID|1||X^Y\r\n";
            var message = new Message(text, false);

            Assert.Equal(text.IndexOf("Y"), message.GetPart(new PathSplitter("PID-3.2")).PositionInTheDocument.Start);
            // SetCurrentPath returns the range of the whole field, which starts at its first
            // component, X.
            Assert.Equal(text.IndexOf("X"), message.SetCurrentPath(new PathSplitter("PID-3")).Start);
        }

        /// <summary>
        /// Disposing a Message that was never loaded, built with 0 and null, must not throw.
        /// </summary>
        [Fact]
        public void AMessageNeverLoadedIsDisposed()
        {
            new Message(0, null).Dispose();
        }

        /// <summary>
        /// OBX[2]-5[3].1.2 ends at a subcomponent. Its segment and repeat indexes are parsed to
        /// ints, and ToComponentTerminatingPath drops the final .2.
        /// </summary>
        [Fact]
        public void PathsAreSplitAndChecked()
        {
            var path = new PathSplitter("OBX[2]-5[3].1.2");
            Assert.True(path.IsValid);
            Assert.Equal(PathTypes.SubComponent, path.PathTerminationPoint);
            Assert.Equal(2, path.SegmentIndexInt);
            Assert.Equal(3, path.FieldRepeatIndexInt);
            Assert.Equal("OBX[2]-5[3].1", path.ToComponentTerminatingPath());

            // A bare segment name is valid only when the second constructor argument is true, and
            // PID- is reported as ending at the hyphen.
            Assert.False(new PathSplitter("PID").IsValid);
            Assert.True(new PathSplitter("PID", true).IsValid);
            Assert.Equal(PathTypes.Hyphen, new PathSplitter("PID-").PathTerminationPoint);
            var bad = new PathSplitter("PID-x");
            Assert.True(bad.IsInvalidBecauseOfError);
            // Assert.Throws matches the exact type, so writing through the invalid path must throw
            // System.Exception itself, not a subclass.
            Assert.Throws<System.Exception>(() => Parse(Adt).SetValueAtPath("PID-x", "1"));
        }
    }
}
