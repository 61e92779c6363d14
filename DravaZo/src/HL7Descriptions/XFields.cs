namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// The fields of a version's schema, by their names such as PID.5.
    /// </summary>
    public class XFields
    {
        private readonly XsdManager xsdManager;

        public XFields(XsdManager xsdManager)
        {
            this.xsdManager = xsdManager;
        }

        /// <summary>
        /// The field with this name, e.g. PID.5; null if the schema has no such field
        /// </summary>
        public XField GetByName(string name)
        {
            return xsdManager.GetField(name);
        }
    }
}
