namespace DravaZo
{
    /// <summary>
    /// Where a part is in the text: its first character and its length
    /// </summary>
    public class PositionInTheDocument
    {
        /// <summary>
        /// creates a position
        /// </summary>
        /// <param name="start">the first character</param>
        /// <param name="length">how many characters</param>
        public PositionInTheDocument(int start, int length)
        {
            Start = start;
            Length = length;
        }

        /// <summary>
        /// the first character
        /// </summary>
        public int Start { get; set; }

        /// <summary>
        /// how many characters
        /// </summary>
        public int Length { get; set; }
    }
}
