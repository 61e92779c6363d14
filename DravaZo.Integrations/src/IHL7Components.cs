/*
 * Gives a collection of HL7 components its own type, adding no members to ICollection.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
	public interface IHL7Components : ICollection<IHL7Component>
	{
	}
}
