/*
 * An HL7 segment with a header, location code and path, and fields reached by position, repeat
 * index or code.
 */
namespace DravaZo.Integrations
{
	public interface IHL7Segment : IHL7Part
	{
		IHL7Fields GetFields();
		IHL7Field GetField(int fieldLocation);
		IHL7Field GetField(int fieldLocation, int repeatIndex);
		IHL7Field GetField(string locationCode);
		string Header { get; }
		string LocationCode { get; }
		string GetPath();
	}
}
