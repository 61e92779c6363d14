using System;
using System.Collections.Generic;

namespace DravaZo
{
    /// <summary>
    /// A message of the document manager that is kept as plain text: anything that is not an HL7 v2
    /// message, and text too large to parse. It has no parts to find by path.
    /// </summary>
    public class DocumentManagerTextMessage : IDocumentManagerMessage
    {
        public DocumentManagerTextMessage(string text, int internalId)
        {
            Text = text;
            InternalID = internalId;
        }

        public string Text { get; set; }
        public int InternalID { get; set; }
        public int FastMessagePointer { get; set; } = -1;
        public bool IsValid { get; set; } = true;
        public DateTime ReceivedDate { get; set; } = DateTime.MinValue;
        public bool JustReceived { get; set; }

        public BasePart GetPart(PathSplitter path)
        {
            return null;
        }

        public List<BasePart> GetParts(PathSplitter path)
        {
            return new List<BasePart>();
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
