/*
 * A named, described list of MessageHighlighter objects. Description changes raise PropertyChanged
 * for data binding, and Description is also the ToString text.
 */
using System;
using System.Collections.Generic;

namespace DravaZo.MessageHighlighters
{
    [Serializable]
    public class HighlightersCollection : System.ComponentModel.INotifyPropertyChanged
    {
        private string description;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts with an empty list, so Highlighters is non-null unless it is later set to null.
        /// </summary>
        public HighlightersCollection()
        {
            Highlighters = new List<MessageHighlighter>();
        }

        public string Name { get; set; }

        public string Description
        {
            get { return description; }
            set
            {
                description = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Description"));
            }
        }

        public List<MessageHighlighter> Highlighters { get; set; }
        public override string ToString()
        {
            return Description;
        }
    }
}
