namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// A part whose description matched a search, with its path.
    /// </summary>
    public class FinPartByNameResult
    {
        public XBasePart Part { get; set; }

        public string Path { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Segment, Field, Component or SubComponent
        /// </summary>
        public string Type { get; set; }
    }
}
