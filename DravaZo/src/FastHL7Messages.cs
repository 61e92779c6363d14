using System;
using System.Collections.Generic;

namespace DravaZo
{
    /// <summary>
    /// The text of a document of HL7 messages and where each message starts, so that a message is only
    /// taken out of the text (and parsed) when it is first needed.
    /// </summary>
    public class FastHL7Messages
    {
        private readonly string text;
        private readonly List<int> messageStarts = new List<int>();

        /// <summary>
        /// Finds the messages in the text: each starts at a line beginning with MSH
        /// </summary>
        /// <param name="text">the document</param>
        public FastHL7Messages(string text)
        {
            this.text = text;
            int lineStart = 0;
            while (lineStart < text.Length)
            {
                if (string.CompareOrdinal(text, lineStart, "MSH", 0, 3) == 0)
                    messageStarts.Add(lineStart);
                int lineEnd = text.IndexOfAny(new[] { '\r', '\n' }, lineStart);
                if (lineEnd == -1)
                    break;
                lineStart = lineEnd + 1;
            }
        }

        /// <summary>
        /// The text of a message
        /// </summary>
        /// <param name="pointer">which message, counted from 0</param>
        public string GetMessageText(int pointer)
        {
            int start = messageStarts[pointer];
            int end = pointer + 1 < messageStarts.Count ? messageStarts[pointer + 1] : text.Length;
            return text.Substring(start, end - start);
        }
    }
}
