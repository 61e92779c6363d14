/*
 * Gives a collection of HL7 subcomponents its own type, adding no members to ICollection.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
	public interface IHL7SubComponents : ICollection<IHL7SubComponent>
	{
	}
}
