using System;

namespace DravaZo
{
    /// <summary>
    /// Splits text into lines, or on one character, without making a string for each piece
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Splits the text on \r\n, \r and \n
        /// </summary>
        public static LineSplitEnumerator SplitLines(this string str)
        {
            return new LineSplitEnumerator(str.AsSpan());
        }

        /// <summary>
        /// Splits the text on the separator
        /// </summary>
        public static LineSplitEnumerator SplitWithReadonlySpan(this ReadOnlySpan<char> str, char separator)
        {
            return new LineSplitEnumerator(str, separator);
        }
    }

    /// <summary>
    /// Goes through the pieces of a text one by one. Empty text has no pieces, and nothing is returned after a separator at the end.
    /// </summary>
    public ref struct LineSplitEnumerator
    {
        private ReadOnlySpan<char> str;
        private readonly char separator;
        private readonly bool splitOnLineBreaks;

        /// <summary>
        /// splits on \r\n, \r and \n
        /// </summary>
        public LineSplitEnumerator(ReadOnlySpan<char> str)
        {
            this.str = str;
            separator = '\n';
            splitOnLineBreaks = true;
            Current = default;
        }

        /// <summary>
        /// splits on the separator
        /// </summary>
        public LineSplitEnumerator(ReadOnlySpan<char> str, char separator)
        {
            this.str = str;
            this.separator = separator;
            splitOnLineBreaks = false;
            Current = default;
        }

        /// <summary>
        /// lets foreach use this enumerator
        /// </summary>
        public LineSplitEnumerator GetEnumerator()
        {
            return this;
        }

        /// <summary>
        /// moves to the next piece
        /// </summary>
        public bool MoveNext()
        {
            var span = str;
            if (span.Length == 0)
                return false;

            int index = splitOnLineBreaks ? span.IndexOfAny('\r', '\n') : span.IndexOf(separator);
            if (index == -1)
            {
                str = ReadOnlySpan<char>.Empty;
                Current = new LineSplitEntry(span, ReadOnlySpan<char>.Empty);
                return true;
            }

            int separatorLength = splitOnLineBreaks && span[index] == '\r' && index + 1 < span.Length && span[index + 1] == '\n' ? 2 : 1;
            Current = new LineSplitEntry(span.Slice(0, index), span.Slice(index, separatorLength));
            str = span.Slice(index + separatorLength);
            return true;
        }

        /// <summary>
        /// the current piece
        /// </summary>
        public LineSplitEntry Current { get; private set; }
    }

    /// <summary>
    /// A piece of a text and the separator that ended it
    /// </summary>
    public readonly ref struct LineSplitEntry
    {
        /// <summary>
        /// creates a piece
        /// </summary>
        public LineSplitEntry(ReadOnlySpan<char> line, ReadOnlySpan<char> separator)
        {
            Line = line;
            Separator = separator;
        }

        /// <summary>
        /// the text of the piece
        /// </summary>
        public ReadOnlySpan<char> Line { get; }

        /// <summary>
        /// the separator after it, empty for the last piece
        /// </summary>
        public ReadOnlySpan<char> Separator { get; }
    }
}
