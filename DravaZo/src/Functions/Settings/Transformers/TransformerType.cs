/*
 * Describes a kind of transformer that can be offered to the user: a display name, an
 * assembly-qualified type name, and the message types it supports. SetIsVisibleForMessageType sets
 * IsVisibleForMessageType for the current message type and raises PropertyChanged so bound lists
 * can show or hide the entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.Transformers
{
    public class TransformerType : INotifyPropertyChanged
    {
        public List<MessageTypes> SupportedMessageTypes { get; set; } = new List<MessageTypes>();
        public TransformerType()
        {
        }

        public TransformerType(Type type, string name)
        {
            Name = name;
            // The assembly-qualified name lets Type.GetType find the type in another assembly
            // later.
            TypeName = type.AssemblyQualifiedName;
        }

        public TransformerType(Type type, string name, List<MessageTypes> supportedMessageTypes)
        {
            Name = name;
            TypeName = type.AssemblyQualifiedName;
            SupportedMessageTypes = supportedMessageTypes;
        }

        public TransformerType(string assemblyQualifiedName, string name)
        {
            Name = name;
            TypeName = assemblyQualifiedName;
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string Name { get; set; }

        public string TypeName { get; set; }

        private bool isVisibleForMessageType;

        public bool IsVisibleForMessageType { get { return isVisibleForMessageType; } set { isVisibleForMessageType = value; NotifyPropertyChanged("IsVisibleForMessageType"); } }

        /// <summary>
        /// An empty SupportedMessageTypes list means every message type is supported. Otherwise the
        /// entry is visible only when messageType appears in the list, and duplicate entries in the
        /// list do no harm.
        /// </summary>
        public void SetIsVisibleForMessageType(MessageTypes messageType)
        {
            if (SupportedMessageTypes.Count == 0)
            {
                IsVisibleForMessageType = true;
                return;

            }
            IsVisibleForMessageType = false;
            foreach (var type in SupportedMessageTypes)
            {
                if (type == messageType)
                {
                    IsVisibleForMessageType = true;
                }
            }
        }
    }
}
