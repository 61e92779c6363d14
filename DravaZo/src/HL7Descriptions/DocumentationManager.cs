namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// Gives the documentation of a segment, as the schema holds it.
    /// </summary>
    public class DocumentationManager
    {
        private static readonly DocumentationManager instance = new DocumentationManager();

        private DocumentationManager()
        {
        }

        public static DocumentationManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// What the segment is for; empty when there is no segment
        /// </summary>
        public string GetDocumentationForSegment(XSegment segment)
        {
            if (segment == null)
                return "";
            return segment.Documentation;
        }
    }
}
