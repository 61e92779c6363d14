/*
 * An HL7 component that gives its subcomponents by position or location code, and reports its path
 * and location code. It also has a text setter that takes encoded text.
 */
namespace DravaZo.Integrations
{
	public interface IHL7Component : IHL7Part
	{
		IHL7SubComponents GetSubComponents();
		IHL7SubComponent GetSubComponent(int subComponentLocation);
		IHL7SubComponent GetSubComponent(string locationCode);
		string GetPath();
		string LocationCode { get; }

		void SetTextEncoded(string text);
	}
}
