/*
 * Categories of setting, covering activities, senders, receivers, filters, transformers and the
 * sending and source settings.
 */
namespace DravaZo.Extensions
{
    public enum SettingTypes
    {
        Activity,
        Sender,
        Receiver,
        Filter,
        Transformer,
        MessageType,
        EditorSendingBehaviour,
        AutomaticSender,
        SourceProvider,
        ClientResponseDestination
    }
}
