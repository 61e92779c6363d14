namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// A part below the one a path search found.
    /// </summary>
    public class SearchPathResultChild
    {
        public string Path { get; set; }

        public string Description { get; set; }
    }
}
