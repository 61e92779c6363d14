using System.Collections.Generic;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// The segments of a version's schema, loaded as they are asked for.
    /// </summary>
    public class XSegments
    {
        private readonly XsdManager xsdManager;

        public XSegments(XsdManager xsdManager)
        {
            this.xsdManager = xsdManager;
        }

        /// <summary>
        /// The segment with this header, e.g. PID; null if the schema has no such segment
        /// </summary>
        public XSegment GetByName(string name)
        {
            return xsdManager.GetSegment(name);
        }

        public List<XBasePart> GetFieldsBelongingToSegment(string name)
        {
            return GetByName(name).GetChildParts();
        }

        /// <summary>
        /// The segments loaded so far, by a message type or by name
        /// </summary>
        public IEnumerable<XSegment> GetLoadedSegments()
        {
            return xsdManager.LoadedSegments;
        }

        /// <summary>
        /// Loads every segment of the schema, whichever message types use them
        /// </summary>
        public void LoadAllSegmentsWithoutMessageType()
        {
            foreach (var name in xsdManager.SegmentNames)
            {
                GetByName(name);
            }
        }
    }
}
