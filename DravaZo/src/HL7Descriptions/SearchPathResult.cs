using System.Collections.Generic;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// The definitions found for a path such as PID-5.1, with the paths and descriptions of the parts below it.
    /// </summary>
    public class SearchPathResult
    {
        public SearchPathResult()
        {
            Children = new List<SearchPathResultChild>();
        }

        public string Path { get; set; }

        /// <summary>
        /// The part that the path ends at
        /// </summary>
        public XBasePart Part { get; set; }

        public XSegment Segment { get; set; }

        public XField Field { get; set; }

        public XComponent Component { get; set; }

        public XBasePart SubComponent { get; set; }

        public List<SearchPathResultChild> Children { get; set; }
    }
}
