using System;

namespace DravaZo
{
    /// <summary>
    /// Tells which part's text was updated (the sender) and how long the text was before
    /// </summary>
    public class TextUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// the length of the text before it was updated
        /// </summary>
        public int OldLength { get; set; }
    }
}
