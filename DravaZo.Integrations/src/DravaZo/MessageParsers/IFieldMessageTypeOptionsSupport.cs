/*
 * Describes a named field that keeps one options object per message type plus a per-type path, and
 * the static option helpers reach a field only through these members.
 */
using System.Collections.Generic;
using DravaZo.BaseTypes;
using DravaZo.Integrations;
using DravaZo.Integrations.MessageTypeOptions;

namespace DravaZo.MessageParsers
{
    public interface IFieldMessageTypeOptionsSupport
    {
        Dictionary<MessageTypes, IFieldMessageTypeOptions> MessageTypeOptions { get; set; }
        string Name { get; set; }
        string DisplayName { get; set; }
        /// <summary>
        /// The helpers treat a null result here as no options stored for that type.
        /// </summary>
        IFieldMessageTypeOptions MessageTypeOption(MessageTypes messageType);
        IFieldMessageTypeOptions MessageTypeOptionsCreateIfNotExist(MessageTypes messageType);
        IFieldMessageTypeOptions MessageTypeOptionSet(IFieldMessageTypeOptions options, MessageTypes messageType);
        

        string MessageTypePath(MessageTypes messageType);
        void MessageTypePathSet(string path, MessageTypes messageType);
        

    }
}
