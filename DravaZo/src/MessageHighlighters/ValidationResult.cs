/*
 * Data holder linking a MessageHighlighter to its result for one part, field name and path.
 */
namespace DravaZo.MessageHighlighters
{
    public class ValidationResult
    {
        public MessageHighlighter MessageHighlighter { get; set; }
        public bool Result { get; set; }
        public string FieldName { get; set; }
        public BasePart Part { get; set; }
        public string Path { get; set; }
            
    }
}
