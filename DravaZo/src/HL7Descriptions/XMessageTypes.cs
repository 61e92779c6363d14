namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// The message structures of a version's schema.
    /// </summary>
    public class XMessageTypes
    {
        private readonly XsdManager xsdManager;

        public XMessageTypes(XsdManager xsdManager)
        {
            this.xsdManager = xsdManager;
        }

        /// <summary>
        /// The message structure with this name, e.g. ADT_A01 or ACK; null if the schema has none
        /// </summary>
        public XMessageType GetByName(string name)
        {
            return xsdManager.GetMessageType(name);
        }
    }
}
