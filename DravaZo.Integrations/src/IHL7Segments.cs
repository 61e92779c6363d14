/*
 * Gives a collection of HL7 segments its own type, adding no members to ICollection.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
	public interface IHL7Segments : ICollection<IHL7Segment>
	{
	}
}
