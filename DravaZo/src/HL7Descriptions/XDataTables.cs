using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// The HL7 tables of allowed values, by table number without the HL7 prefix, e.g. 0001.
    /// </summary>
    [Serializable]
    public class XDataTables : Dictionary<string, XDataTable>
    {
        public XDataTables()
        {
        }

        protected XDataTables(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
