/*
 * Treats a message body as one opaque string. The text is kept exactly as given, any path read
 * returns the whole text, and any path write replaces it. No reply messages are built for it, and
 * it reports its type as TextWithVariables.
 */
using System;
using System.Security.Permissions;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions
{
    /// <summary>
    /// This message acts exactly like DynamicMessage, just runs one operation against the string rather being an object
    /// </summary>
    public class BinaryMessage : FunctionMessage, IDisposable
    {
        public BinaryMessage(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        {
            // Stores the text through the override, which only assigns _text, so Text returns the
            // constructor argument unchanged.
            SetText(text);
        }

        protected override void SetText(string text)
        {
            _text = text;
        }

        public override bool IsWellFormed => true;

        public override string Text => _text;

        public override void Dispose()
        {
            base.Dispose();
        }

        public override IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
            // Returns null, as every Generate method here does, so callers get no accept, error or
            // reject reply for this message.
            return null;
        }

        public override IMessage GenerateErrorMessage(string errorMessage)
        {
            return null;
        }

        public override IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(string rejectMessage)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override string GetValueAtPath(string path)
        {
            // The path is ignored, and every path yields the full text.
            return _text;
        }

        public override void SetValueAtPath(string toPath, string fromValue)
        {
            try
            {
                // toPath is ignored: the new value replaces the whole text, which GetValueAtPath
                // then returns.
                _text = fromValue;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
        }

        public override void SetStructureAtPath(string toPath, string fromValue)
        {
            // With only one string there is no structure to keep, so a structure write is the same
            // as a value write.
            SetValueAtPath(toPath, fromValue);
        }

        public override MessageTypes MessageType => MessageTypes.TextWithVariables;

        public override IMessageTypeOptions MessageTypeOptions => _messageTypeOptions;
    }
}
