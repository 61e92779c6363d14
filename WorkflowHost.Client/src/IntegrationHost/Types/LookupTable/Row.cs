namespace IntegrationHost.Types.LookupTable
{
    /// <summary>
    /// One row of a lookup table: the value Y is looked up by X.
    /// </summary>
    public class Row
    {
        public Row()
        {
        }

        public Row(string x, string y)
        {
            X = x;
            Y = y;
        }

        public string X { get; set; }

        public string Y { get; set; }
    }
}
