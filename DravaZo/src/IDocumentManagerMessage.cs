/*
 * Message contract: text, an internal id and fast pointer, validity, received date and a
 * just-received flag, with part lookup by PathSplitter. Delegates follow for message, loaded,
 * error, raised-message and text-updated events.
 */
using System;
using System.Collections.Generic;

namespace DravaZo
{
    public interface IDocumentManagerMessage
    {
        string Text { get; set; }
        int InternalID { get; set; }
        int FastMessagePointer { get; set; }
        /// <summary>
        /// GetPart returns one BasePart for a path, while GetParts returns a list of them.
        /// </summary>
        BasePart GetPart(PathSplitter path);
        List<BasePart> GetParts(PathSplitter path);
        bool IsValid { get; set; }
        DateTime ReceivedDate { get; set; }
        bool JustReceived { get; set; }
    }

    public delegate void MessageEventHandler(object sender, IDocumentManagerMessage message);

    public delegate void MessageLoadedEventHandler(object sender, EventArgs e);

    public delegate void RaiseErrorEventHandler(object sender, string text);

    public delegate void RaiseMessageEventHandler(object sender, string text);

    public delegate void TextUpdatedEventHandler(object sender, TextUpdatedEventArgs e);
}
