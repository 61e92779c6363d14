using System.Collections.Generic;
using System.Linq;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// A segment's definition; its child parts are its fields.
    /// </summary>
    public class XSegment : XBasePart
    {
        public XSegment(XsdManager xsdManager, string name, string description, string documentation)
            : base(xsdManager, name, description, "", "")
        {
            Documentation = documentation;
        }

        /// <summary>
        /// What the standard says the segment is for
        /// </summary>
        internal string Documentation { get; }

        protected override List<XBasePart> LoadChildParts()
        {
            return XsdManager.GetReferences(XsdManager.GetContentName(Name)).Select(f => (XBasePart)XsdManager.GetField(f)).ToList();
        }
    }
}
