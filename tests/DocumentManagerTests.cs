/*
 * Checks how DocumentManager cuts a file into messages for each message type. Each test writes
 * text to a randomly named file under the test data path, reads it back through YieldDocuments,
 * and compares the text of each message. For HL7 the expected results split at each MSH header and
 * leave out the batch and file header and trailer segments. For CSV, plain text and XML the
 * results depend on the line separator and the per-type options passed in.
 */
using System.IO;
using System.Linq;
using DravaZo.Functions;
using DravaZo.Workflow.MessageTypeOptions;
using Xunit;

namespace DravaZo.Tests
{
    public class DocumentManagerTests
    {
        public DocumentManagerTests()
        {
            // Every test here writes files under ProgramDataPath, so the constructor fails early
            // if it is not set.
            Assert.NotNull(TestEnvironment.ProgramDataPath);
        }

        /// <summary>
        /// Writes the text to a new file and splits it with automatic validation off, so only the
        /// split is checked; it returns each message's text and deletes the file, and the FilePath
        /// check confirms the manager kept the path it read.
        /// </summary>
        private static string[] Split(string fileText, MessageTypes messageType, LineSeperators lineSeperator = LineSeperators.Unspecified, IMessageTypeOptions options = null)
        {
            var path = Path.Combine(TestEnvironment.ProgramDataPath, Path.GetRandomFileName());
            File.WriteAllText(path, fileText);
            using (var documentManager = new DocumentManager { MessageType = messageType, MessageTypeOptions = options, LineSeperator = lineSeperator, AutomaticValidation = false })
            {
                // ToArray reads every message while the file still exists; the delete comes two
                // lines later.
                var messages = documentManager.YieldDocuments(path).Select(m => m.ToString()).ToArray();
                Assert.Equal(path, documentManager.FilePath);
                File.Delete(path);
                return messages;
            }
        }

        [Fact]
        public void HL7FileIsSplitAtEachMessageHeader()
        {
            var file = "FHS|^~\\&|LAB\r\nBHS|^~\\&|LAB\r\n"
                + "MSH|^~\\&|LAB|A|EHR|B|20240101120000||ADT^A01|1|P|2.5.1\r\nPID|1||100||Smith^John\r\n\r\n"
                + "MSH|^~\\&|LAB|A|EHR|B|20240101120100||ADT^A08|2|P|2.5.1\nPID|1||200||Jones^Mary\n"
                + "MSH|^~\\&|LAB|A|EHR|B|20240101120200||ADT^A03|3|P|2.5.1\rPID|1||300||Brown^Ann\r"
                + "BTS|3\r\nFTS|1\r\n";

            // The three messages end their lines in CRLF, LF and CR in turn, and the first is
            // followed by a blank line, yet each result has CR between segments; TrimEnd lets a
            // trailing CR pass, and no FHS, BHS, BTS or FTS line appears in any message.
            var messages = Split(file, MessageTypes.HL7V2);

            Assert.Equal(3, messages.Length);
            Assert.Equal("MSH|^~\\&|LAB|A|EHR|B|20240101120000||ADT^A01|1|P|2.5.1\rPID|1||100||Smith^John", messages[0].TrimEnd('\r'));
            Assert.Equal("MSH|^~\\&|LAB|A|EHR|B|20240101120100||ADT^A08|2|P|2.5.1\rPID|1||200||Jones^Mary", messages[1].TrimEnd('\r'));
            Assert.Equal("MSH|^~\\&|LAB|A|EHR|B|20240101120200||ADT^A03|3|P|2.5.1\rPID|1||300||Brown^Ann", messages[2].TrimEnd('\r'));
        }

        [Fact]
        public void CsvAndTextFilesAreSplitByTheirOptionsAndLineSeperator()
        {
            var csv = "id,name\n1,\"Smith\nJohn\"\n\n2,Jones\n";
            // With lfExceptWithinQuotes and HasHeader, the header row is dropped, the LF inside
            // the quoted field stays in one record and the blank line gives no message; with the
            // defaults on the next line every LF splits, so the header stays and the quoted field
            // breaks in two.
            Assert.Equal(new[] { "1,\"Smith\nJohn\"", "2,Jones" }, Split(csv, MessageTypes.CSV, LineSeperators.lfExceptWithinQuotes, new CSVMessageTypeOption { HasHeader = true }));
            Assert.Equal(new[] { "id,name", "1,\"Smith", "John\"", "2,Jones" }, Split(csv, MessageTypes.CSV));

            // Only CRLF splits here, so the bare LF between b and c stays inside the second
            // message.
            Assert.Equal(new[] { "a", "b\nc" }, Split("a\r\nb\nc\r\n", MessageTypes.Text, LineSeperators.crlf));
            // The CRLF stays in the first piece, and the empty pieces after the last two pipes
            // give no messages.
            Assert.Equal(new[] { "a\r\n", "b" }, Split("a\r\n|b||", MessageTypes.Text, options: new TextMessageTypeOption { MessageDivisionType = TextMessageDivisionType.SplitByCharacters, Delimiter = "|" }));
            Assert.Equal(new[] { "a\r\nb\r\n" }, Split("a\r\nb\r\n", MessageTypes.Text, options: new TextMessageTypeOption { MessageDivisionType = TextMessageDivisionType.DocumentPerMessage }));
            // An XML document comes back as one message with its newlines kept.
            Assert.Equal(new[] { "<a>\n<b/>\n</a>" }, Split("<a>\n<b/>\n</a>", MessageTypes.XML));
        }
    }
}
