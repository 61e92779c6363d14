// Stand-in for CsvTextFieldParser from the NotVisualBasic.FileIO package, which no registry serves here.
// Only the members that CSVMessage calls, handed on to the framework's
// Microsoft.VisualBasic.FileIO.TextFieldParser.
using System;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace NotVisualBasic.FileIO
{
    /// <summary>
    /// Reads delimited fields from a text reader; quoted fields keep their delimiters.
    /// </summary>
    public class CsvTextFieldParser : IDisposable
    {
        private readonly TextFieldParser parser;

        public CsvTextFieldParser(TextReader reader)
        {
            parser = new TextFieldParser(reader);
        }

        public string[] Delimiters
        {
            get { return parser.Delimiters; }
            set { parser.Delimiters = value; }
        }

        public bool TrimWhiteSpace
        {
            get { return parser.TrimWhiteSpace; }
            set { parser.TrimWhiteSpace = value; }
        }

        public bool EndOfData
        {
            get { return parser.EndOfData; }
        }

        /// <summary>
        /// The fields of the next line, or null at the end of the data.
        /// </summary>
        public string[] ReadFields()
        {
            return parser.ReadFields();
        }

        public void Dispose()
        {
            parser.Dispose();
        }
    }
}
