/*
 * List of HL7 sub-components whose string form joins each item's own string form with the &
 * separator; for example, "Smith" and "J" give "Smith&J".
 */
using System.Collections.ObjectModel;
using System.Linq;
using DravaZo.Integrations;
using System.Collections.Generic;

namespace DravaZo;
public class SubComponents : Collection<IHL7SubComponent>, IHL7SubComponents
{
    public SubComponents()
    {
    }

    public SubComponents(IList<IHL7SubComponent> subComponents) : base(subComponents)
    {
    }

    /// <summary>
    /// Copies the sequence into a list first because the base collection wraps an IList.
    /// </summary>
    public SubComponents(IEnumerable<IHL7SubComponent> subComponents) : base(subComponents.ToList())
    {
    }

    public override string ToString()
    {
        return string.Join("&", Items);
    }
}
