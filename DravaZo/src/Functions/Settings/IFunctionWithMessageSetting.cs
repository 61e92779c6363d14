/*
 * Any setting that carries a message exposes its message type and that type's options.
 */
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions.Settings
{
    public interface IFunctionWithMessageSetting : ISetting
    {
        DravaZo.Functions.MessageTypes MessageType { get; set; }
        IMessageTypeOptions MessageTypeOptions { get; set; }
    }
}
