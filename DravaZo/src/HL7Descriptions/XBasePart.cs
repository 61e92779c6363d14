using System.Collections.Generic;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// The definition of a part of an HL7 message as the schema gives it: its name, description, data type and table.
    /// </summary>
    public class XBasePart
    {
        private List<XBasePart> childParts;

        public XBasePart(XsdManager xsdManager, string name, string description, string dataType, string dataTableId)
        {
            XsdManager = xsdManager;
            Name = name;
            Description = description;
            DataType = dataType;
            DataTableId = dataTableId;
        }

        protected XsdManager XsdManager { get; }

        /// <summary>
        /// The schema's name, e.g. PID, PID.5 or XPN.1
        /// </summary>
        public string Name { get; }

        public string Description { get; }

        /// <summary>
        /// The HL7 data type, e.g. XPN; empty for a segment
        /// </summary>
        public string DataType { get; }

        /// <summary>
        /// The table of allowed values, e.g. HL70001; empty when there is none
        /// </summary>
        public string DataTableId { get; }

        /// <summary>
        /// The parts below this one, in order: the components of its data type
        /// </summary>
        public List<XBasePart> GetChildParts()
        {
            if (childParts == null)
                childParts = LoadChildParts();
            return childParts;
        }

        protected virtual List<XBasePart> LoadChildParts()
        {
            return XsdManager.GetComponents(DataType);
        }
    }
}
