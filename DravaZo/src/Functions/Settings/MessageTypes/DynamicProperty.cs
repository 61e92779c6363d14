/*
 * Holds one binary-serializable dynamic property: a name, an untyped value, a repeat flag, text on
 * either side and a list of integer locations. Only changes to Name are reported through
 * PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DravaZo.Functions.Settings.MessageTypeSettings
{
#pragma warning disable IDE1006 // Naming Styles
    [Serializable()]
    public class DynamicProperty : IDynamicProperty, INotifyPropertyChanged
    {
        public DynamicProperty()
        {
            // Starts as an empty list so items can be added at once, though the setter can still
            // replace it with null.
            Locations = new List<int>();
        }
        /// <summary>
        /// Marking the backing field keeps event subscribers out of binary serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        private string name;
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;

                // The event fires even when the new name equals the old one.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Name"));
                }
            }
        }
        public Object Value { get; set; }
        public bool isRepeatable { get; set; }
        public string LeftText { get; set; }
        public string RightText { get; set; }
        public List<int> Locations { get; set; }
    }
}
