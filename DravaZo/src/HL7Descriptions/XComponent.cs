namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// A component's or sub component's definition; its child parts are the components of its data type.
    /// </summary>
    public class XComponent : XBasePart
    {
        public XComponent(XsdManager xsdManager, string name, string description, string dataType, string dataTableId)
            : base(xsdManager, name, description, dataType, dataTableId)
        {
        }
    }
}
