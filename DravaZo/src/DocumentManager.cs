using DravaZo.Functions;
using DravaZo.MessageHighlighters;
using DravaZo.Workflow.MessageTypeOptions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

namespace DravaZo
{
    /// <summary>
    /// A document, usually a file, of one or more messages of one message type. HL7 v2 messages
    /// start at each MSH segment; CSV holds one message per record and text one per line, per
    /// delimiter or per document as its options say; XML, JSON and binary files are one message.
    /// </summary>
    public class DocumentManager : IDisposable
    {
        /// <summary>
        /// Open while YieldDocuments reads the file, so the file stays locked until every message
        /// has been read or the manager is disposed.
        /// </summary>
        private TextReader reader;

        public MessageTypes MessageType { get; set; }
        public IMessageTypeOptions MessageTypeOptions { get; set; }

        /// <summary>
        /// Validates each message against the message highlighters as it is read.
        /// </summary>
        public bool AutomaticValidation { get; set; } = true;

        /// <summary>
        /// Where CSV records and text lines end. HL7 v2 segments end at any line break.
        /// </summary>
        public LineSeperators LineSeperator { get; set; }

        public string FilePath { get; private set; }
        public ObservableCollection<IDocumentManagerMessage> Messages { get; private set; } = new ObservableCollection<IDocumentManagerMessage>();
        public ObservableCollection<IDocumentManagerMessage> FilteredMessages { get; private set; } = new ObservableCollection<IDocumentManagerMessage>();
        public int CurrentDocumentIndex { get; set; }

        /// <summary>
        /// Reads every message of the file into Messages, replacing what was there.
        /// </summary>
        public void Load(string filePath, bool isShown)
        {
            Messages.Clear();
            FilteredMessages.Clear();
            foreach (var message in ReadDocuments(filePath, isShown))
            {
                Messages.Add(message);
            }
        }

        /// <summary>
        /// Reads the messages of the file one at a time as they are asked for, without keeping them
        /// in Messages.
        /// </summary>
        public IEnumerable<IDocumentManagerMessage> YieldDocuments(string filePath)
        {
            return ReadDocuments(filePath, false);
        }

        public void Delete(IDocumentManagerMessage message)
        {
            Messages.Remove(message);
            FilteredMessages.Remove(message);
        }

        public void Dispose()
        {
            CloseReader();
            Messages.Clear();
            FilteredMessages.Clear();
        }

        private IEnumerable<IDocumentManagerMessage> ReadDocuments(string filePath, bool isShown)
        {
            FilePath = filePath;
            int internalId = 0;
            if (MessageType == MessageTypes.Binary)
            {
                // Binary messages are carried as Base64 text.
                yield return new DocumentManagerTextMessage(Convert.ToBase64String(File.ReadAllBytes(filePath)), internalId);
                yield break;
            }
            CloseReader();
            reader = new StreamReader(filePath, Helpers.GetEncoding(detectEncodingFromByteOrderMarks: true), true);
            try
            {
                foreach (var text in SplitIntoMessages(reader))
                {
                    IDocumentManagerMessage message;
                    if (MessageType == MessageTypes.HL7V2)
                    {
                        message = new Message(text, isShown, internalId);
                    }
                    else
                    {
                        message = new DocumentManagerTextMessage(text, internalId);
                    }
                    internalId++;
                    if (AutomaticValidation)
                    {
                        ValidationManager.Instance.ValidateMessage(message);
                    }
                    yield return message;
                }
            }
            finally
            {
                CloseReader();
            }
        }

        private void CloseReader()
        {
            if (reader != null)
            {
                reader.Dispose();
                reader = null;
            }
        }

        private IEnumerable<string> SplitIntoMessages(TextReader textReader)
        {
            switch (MessageType)
            {
                case MessageTypes.HL7V2:
                    return SplitHL7Messages(textReader);
                case MessageTypes.CSV:
                    return SplitLines(textReader, (MessageTypeOptions as ICsvMessageTypeOptions)?.HasHeader ?? false);
                case MessageTypes.Text:
                case MessageTypes.TextWithVariables:
                    var textOptions = MessageTypeOptions as ITextMessageTypeOptions;
                    switch (textOptions?.MessageDivisionType ?? TextMessageDivisionType.LinePerMessage)
                    {
                        case TextMessageDivisionType.DocumentPerMessage:
                            return new[] { textReader.ReadToEnd() };
                        case TextMessageDivisionType.SplitByCharacters:
                            return textReader.ReadToEnd().Split(new[] { textOptions.Delimiter }, StringSplitOptions.RemoveEmptyEntries);
                        default:
                            return SplitLines(textReader, textOptions?.HasHeader ?? false);
                    }
                default:
                    return new[] { textReader.ReadToEnd() };
            }
        }

        /// <summary>
        /// A message starts at each MSH segment and its segments are joined with \r. The batch and
        /// file header and trailer segments (FHS, BHS, BTS, FTS) belong to no message and are left out.
        /// </summary>
        private static IEnumerable<string> SplitHL7Messages(TextReader textReader)
        {
            var message = new StringBuilder();
            foreach (var line in ReadRecords(textReader, LineSeperators.crOrLf))
            {
                var segment = line.Trim();
                if (segment.Length == 0 || segment.StartsWith("FHS", StringComparison.Ordinal) || segment.StartsWith("BHS", StringComparison.Ordinal)
                    || segment.StartsWith("BTS", StringComparison.Ordinal) || segment.StartsWith("FTS", StringComparison.Ordinal))
                {
                    continue;
                }
                if (segment.StartsWith("MSH", StringComparison.Ordinal) && message.Length > 0)
                {
                    yield return message.ToString();
                    message.Clear();
                }
                message.Append(segment).Append('\r');
            }
            if (message.Length > 0)
            {
                yield return message.ToString();
            }
        }

        /// <summary>
        /// One message per line that is not blank; with a header the first line is skipped.
        /// </summary>
        private IEnumerable<string> SplitLines(TextReader textReader, bool hasHeader)
        {
            bool skipHeader = hasHeader;
            foreach (var line in ReadRecords(textReader, LineSeperator))
            {
                if (skipHeader)
                {
                    skipHeader = false;
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(line))
                {
                    yield return line;
                }
            }
        }

        /// <summary>
        /// Splits the text at the line seperator. Unspecified and crOrLf end a line at \r\n, \r or
        /// \n; the ExceptWithinQuotes kinds do not end a line inside double quotes, so a quoted CSV
        /// value may hold line breaks.
        /// </summary>
        private static IEnumerable<string> ReadRecords(TextReader textReader, LineSeperators lineSeperator)
        {
            bool quotesMatter = lineSeperator == LineSeperators.lfExceptWithinQuotes || lineSeperator == LineSeperators.crExceptWithinQuotes;
            bool withinQuotes = false;
            var record = new StringBuilder();
            int read;
            while ((read = textReader.Read()) != -1)
            {
                char c = (char)read;
                if (quotesMatter && c == '"')
                {
                    withinQuotes = !withinQuotes;
                }
                if (!withinQuotes && EndsRecord(c, textReader, lineSeperator))
                {
                    yield return record.ToString();
                    record.Clear();
                    continue;
                }
                record.Append(c);
            }
            if (record.Length > 0)
            {
                yield return record.ToString();
            }
        }

        private static bool EndsRecord(char c, TextReader textReader, LineSeperators lineSeperator)
        {
            switch (lineSeperator)
            {
                case LineSeperators.cr:
                case LineSeperators.crExceptWithinQuotes:
                    return c == '\r';
                case LineSeperators.lf:
                case LineSeperators.lfExceptWithinQuotes:
                    return c == '\n';
                case LineSeperators.crlf:
                    if (c == '\r' && textReader.Peek() == '\n')
                    {
                        textReader.Read();
                        return true;
                    }
                    return false;
                default:
                    if (c == '\r')
                    {
                        if (textReader.Peek() == '\n')
                        {
                            textReader.Read();
                        }
                        return true;
                    }
                    return c == '\n';
            }
        }
    }
}
