using System;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// One value of an HL7 table, e.g. F for Female.
    /// </summary>
    [Serializable]
    public class XDataTableItem
    {
        public string Value { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The value with its description, e.g. "F - Female"
        /// </summary>
        public string DisplayText
        {
            get { return Value + " - " + Description; }
        }
    }
}
