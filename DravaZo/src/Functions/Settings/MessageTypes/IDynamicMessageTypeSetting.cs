/*
 * Message type setting built from a base message plus a collection of dynamic properties.
 */
using DravaZo.GlobalVariables;
using System.Collections.ObjectModel;

namespace DravaZo.Functions.Settings.MessageTypeSettings
{
    public interface IDynamicMessageTypeSetting : IMessageTypeSetting, ISetting
    {
        System.Collections.ObjectModel.Collection<IDynamicProperty> Properties { get; set; }
        string BaseMessage { get; set; }
    }
}
