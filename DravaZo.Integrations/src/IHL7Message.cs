/*
 * A disposable HL7 message that is also an IMessage. Its segments can be listed, filtered by
 * header, found by location code, added as objects or text, and removed, and any part can be
 * reached by path.
 */
using System;

namespace DravaZo.Integrations
{
	public interface IHL7Message : IHL7Part, IMessage, IDisposable
	{
		IHL7Segments GetSegments();
		IHL7Segments GetSegments(string header);
		IHL7Segment GetSegment(string locationCode);
		void AddSegment(IHL7Segment segment);
		void AddSegment(string segment);
		IHL7Part GetPart(string path);
		void RemoveSegment(IHL7Segment segment);
		void BeginUpdate();
		void EndUpdate();
	}
}
