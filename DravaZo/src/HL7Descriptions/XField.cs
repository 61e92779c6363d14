namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// A field's definition; its child parts are the components of its data type.
    /// </summary>
    public class XField : XBasePart
    {
        public XField(XsdManager xsdManager, string name, string description, string dataType, string dataTableId)
            : base(xsdManager, name, description, dataType, dataTableId)
        {
        }
    }
}
