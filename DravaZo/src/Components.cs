using DravaZo.Integrations;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DravaZo
{
    /// <summary>
    /// components, i.e. all the things in a field seperated by ^
    /// </summary>
    public class Components : Collection<IHL7Component>, IHL7Components
    {
        /// <summary>
        /// Initializes a new instance that contains the components of the specified list
        /// </summary>
        /// <param name="components">The list of components.</param>
        public Components(IList<IHL7Component> components) : base(components)
        {
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Join("^", this.Items);
        }
    }
}
