/*
 * An HL7 field that reaches its components by position, by position and repeat index, or by
 * location code. It reports its path, its location code and whether it repeats, lists the fields
 * related to it as repeats, and sets encoded text.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
	public interface IHL7Field : IHL7Part
	{
		IHL7Components GetComponents();
		IHL7Component GetComponent(int componentLocation);
		IHL7Component GetComponent(int componentLocation, int repeatIndex);
		IHL7Component GetComponent(string locationCode);
		ICollection<IHL7Field> GetRelatedRepeatFields();
		ICollection<IHL7Field> GetRelatedRepeatFields(bool excludeCurrent);
		string LocationCode { get; }
		bool IsFieldRepeated { get; }
		string GetPath();
		void SetTextEncoded(string text);
	}
}
