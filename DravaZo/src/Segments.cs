using DravaZo.Integrations;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DravaZo
{
    /// <summary>
    /// segments, i.e. the lines of a message
    /// </summary>
    public class Segments : Collection<IHL7Segment>, IHL7Segments
    {
        /// <summary>
        /// Initializes a new instance that contains the segments copied from the specified collection
        /// </summary>
        /// <param name="segments">The segments to copy.</param>
        public Segments(IEnumerable<IHL7Segment> segments) : base(segments.ToList())
        {
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Join("\r", this.Items);
        }
    }
}
