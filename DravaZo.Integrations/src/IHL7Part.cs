/*
 * Base of every HL7 part, with text that can be read and set.
 */
namespace DravaZo.Integrations
{
	public interface IHL7Part
	{
		string Text { get; }
		void SetText(string text);
	}
}
