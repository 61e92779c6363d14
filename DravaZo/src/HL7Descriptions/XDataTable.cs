using System;
using System.Collections.Generic;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// One HL7 table: its values with their descriptions, by value.
    /// </summary>
    [Serializable]
    public class XDataTable
    {
        public Dictionary<string, XDataTableItem> Items { get; set; }
    }
}
