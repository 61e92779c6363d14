using DravaZo.MessageFilters;
using System;

namespace DravaZo.MessageHighlighters
{
    [Serializable]
    public class MessageHighlighter
    {
        /// <summary>
        /// Looks up the message part at the path.
        /// </summary>
        /// <returns>The same message</returns>
        public Message Highlight(Message message)
        {
            // The part that is found is not used; the message comes back unchanged.
            message.GetPart(Path);
            return message;
        }

        public string GetResultText()
        {
            // For example "Red when " plus the filter text, with ".  " and the user text appended
            // only when UserText is not blank.
            return ColorName + " when " + MessageFilter.GetResultText() + (string.IsNullOrWhiteSpace(UserText) ? "" : (".  " + UserText));
        }

        /// <summary>
        /// Just the part you want to highlight
        /// </summary>
        public PathSplitter Path { get; set; }

        public string ColorName { get; set; }

        /// <summary>
        /// The condition that you want to test if the path has been found
        /// </summary>
        public DravaZo.MessageFilters.MessageFilter MessageFilter { get; set; }

        public string MenuName => ColorName + " Where";

        public bool InvalidatesMessage { get; set; }

        public override string ToString()
        {
            // Path may be null here, which leaves an empty path in the text.
            return "set " + Path?.ToString() + " \"" + ColorName + "\"";
        }

        public string UserText { get; set; }

        public MessageHighlighter Clone()
        {
            // Copies the filter and rebuilds the path from its string form, so the copy can be
            // edited without changing this one. Throws if MessageFilter or Path is null.
            return new MessageHighlighter()
            {
                ColorName = ColorName,
                InvalidatesMessage = InvalidatesMessage,
                MessageFilter = MessageFilter.Clone(),
                Path = new PathSplitter(Path.ToString()),
                UserText = UserText
            };
        }
    }
}
