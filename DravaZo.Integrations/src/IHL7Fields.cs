/*
 * Gives a collection of HL7 fields its own type, adding no members to ICollection.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
	public interface IHL7Fields : ICollection<IHL7Field>
	{
	}
}
