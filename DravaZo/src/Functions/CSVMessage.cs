/*
 * Holds one CSV record as a flat list of field strings, addressed by zero-based index paths such
 * as "[2]" or "2", and rebuilds the text by joining the fields with the delimiter. SetText splits
 * the input with CsvTextFieldParser, or, when SharedSettings.UseRegexCSVParsing is set, with a
 * regex for commas or a plain split for other delimiters. When the input held any quote, fields
 * are kept wrapped in quotes; GetValueAtPath strips that wrapping on read and SetValueAtPath adds
 * it on write. The delimiter comes from ICsvMessageTypeOptions when it is given and not empty, and
 * is a comma otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;
using NotVisualBasic.FileIO;

namespace DravaZo.Functions
{
    public class CSVMessage : FunctionMessage, IDisposable
    {
        private string delimiter = ",";

        public CSVMessage(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        {
            // Read before SetText runs, so the chosen delimiter is already in place when the text
            // is split.
            if (MessageTypeOptions is ICsvMessageTypeOptions csv &&  !string.IsNullOrEmpty(csv.Delimiter))
            {
                delimiter = csv.Delimiter;
            }

            // Must come after the delimiter is chosen, since splitting uses it.
            SetText(text);
        }

        protected override void SetText(string text)
        {
            // A fresh list on each call, so setting new text replaces all earlier fields.
            Values = new List<string>();
            if (!SharedSettings.UseRegexCSVParsing)
            {


                // performance improvement
                ContainsQuotes = text.Contains("\"");

                using (CsvTextFieldParser parser = new CsvTextFieldParser(new StringReader(text)))
                {
                    // Send all expected whitespace through as part of fields

                    parser.Delimiters = new string[] { delimiter };
                    // Spaces around fields are kept: with a comma delimiter, "a, b" gives "a" and
                    // " b".
                    parser.TrimWhiteSpace = false;
                    // Fields of every line are appended to one list, so Text later joins them on a
                    // single line.
                    while (!parser.EndOfData)
                    {
                        Values.AddRange(parser.ReadFields());
                    }

                    // Set quoted fields, doubling the quotes inside them again
                    if (ContainsQuotes)
                    {
                        // Each field is requoted the way CSV writes it: a parsed field x"y is
                        // stored as "x""y" wrapped in quotes, which GetValueAtPath reverses.
                        Values = Values.Select(x => "\"" + x.Replace("\"", "\"\"") + "\"").ToList();
                    }
                }
            }
            else
            {
                // regex option
                if (delimiter != ",")
                {
                    // Splits on each character of the delimiter, with no quote handling, and
                    // leaves ContainsQuotes as it was.
                    Values.AddRange(text.Split(delimiter.ToCharArray()));
                }
                else
                {

                    ContainsQuotes = text.Contains("\"");

                    // Matches either the content between a pair of quotes that is followed by a
                    // comma or the end, or an unquoted run bounded by commas or the ends of the
                    // text.
                    Regex CSVParser = new Regex(@"((?<="")[^""]*(?=""(,|$)+)|(?<=,|^)[^,""]*(?=,|$))");
                    var matches = CSVParser.Matches(text);
                    foreach (var field in matches)
                    {
                        var fieldText = field.ToString();
                        if (ContainsQuotes)
                        {
                            // Quotes inside the matched text are not doubled on this path.
                            fieldText = "\"" + fieldText + "\"";
                        }
                        Values.Add(fieldText);
                    }
                }
            }
        }

        /// <summary>
        /// Once true, reads unwrap any field that starts and ends with a quote, and every
        /// SetValueAtPath write is quoted.
        /// </summary>
        public bool ContainsQuotes { get; set; }
        public override bool IsWellFormed => true;

        private List<string> Values { get; set; }

        public override string Text
        {
            get
            {
                // For example, fields a and b with delimiter ";" give "a;b".
                return string.Join(delimiter, Values);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public override IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override IMessage GenerateErrorMessage(string errorMessage)
        {
            return null;
        }

        public override IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(string rejectMessage)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override string GetValueAtPath(string path)
        {
            // Brackets are stripped, so "[1]" and "1" both address the second field. A non-number
            // or an index outside the list gives an empty string.
            var newPath = path.Replace("[", "").Replace("]", "");
            int index = -1;
            if (int.TryParse(newPath, out index) && index > -1 && index <= Values.Count - 1)
            {
                var value = Values[index];
                // Unwraps only fields at least two characters long that begin and end with a
                // quote, so unquoted fields in a quoted record read back as stored.
                if (ContainsQuotes && value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"')
                {
                    // Removes the enclosing quotes and undoes the doubling of the quotes inside.
                    return value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                }
                return value;
            }
            return "";
        }

        public override void SetValueAtPath(string toPath, string fromValue)
        {
            var newPath = toPath.Replace("[", "").Replace("]", "");
            int index = -1;
            // An index outside the list is ignored, so writes never add fields.
            if (int.TryParse(newPath, out index) && index > -1 && Values.Count - 1 >= index)
            {
                // Quotes are added when the record is already quoted or the value holds the
                // delimiter or a quote. With a comma delimiter, 1,5 is stored as "1,5", and the
                // flag is then set so reads unwrap it.
                if (ContainsQuotes || fromValue.Contains(delimiter) || fromValue.Contains("\""))
                {
                    Values[index] = "\"" + fromValue.Replace("\"", "\"\"") + "\"";
                    ContainsQuotes = true;

                }
                else
                {
                    Values[index] = fromValue;
                }
            }
        }

        public override void SetStructureAtPath(string toPath, string fromValue)
        {
            var newPath = toPath.Replace("[", "").Replace("]", "");
            int index = -1;
            if (int.TryParse(newPath, out index) && index > -1 && Values.Count - 1 >= index)
            {
                // Stored raw, without quoting, so the caller's text goes straight into the joined
                // output.
                Values[index] = fromValue;
            }
        }

        public override MessageTypes MessageType => MessageTypes.CSV;

        public override IMessageTypeOptions MessageTypeOptions => _messageTypeOptions;
    }
}
