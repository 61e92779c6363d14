using System.Collections.Generic;

namespace IntegrationHost.Types.LookupTable
{
    /// <summary>
    /// A lookup table by name, with its rows; the host's list of tables carries the names only.
    /// </summary>
    public class LookupTableSetting
    {
        public LookupTableSetting()
        {
        }

        public LookupTableSetting(string name)
        {
            Name = name;
        }

        public LookupTableSetting(string name, List<Row> table)
        {
            Name = name;
            Table = table;
        }

        public string Name { get; set; }

        public List<Row> Table { get; set; } = new List<Row>();
    }
}
