/*
 * Innermost HL7 part, with a location code, a path and an encoded-text setter.
 */
namespace DravaZo.Integrations
{
	public interface IHL7SubComponent : IHL7Part
	{
		string LocationCode { get; }
		string GetPath();
		void SetTextEncoded(string text);
	}
}
