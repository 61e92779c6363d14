/*
 * One dynamic property: name, value, left and right text, integer locations, and a repeatable
 * flag.
 */
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.MessageTypeSettings
{
    public interface IDynamicProperty
    {
        bool isRepeatable { get; set; }
        string Name { get; set; }
        object Value { get; set; }
        string LeftText { get; set; }
        string RightText { get; set; }
        List<int> Locations { get; set; }
    }
}
