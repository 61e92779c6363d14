/*
 * An empty placeholder message. It is built with empty text and null options and keeps no text. It
 * answers every accept, error and reject request with itself, and throws NotImplementedException
 * on any path read or write, so it cannot take part in field mapping.
 */
using System;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions
{
    [Serializable]
    public class DynamicMessageType : FunctionMessage
    {
        public DynamicMessageType() : base("", null)
        {
        }

        /// <summary>
        /// Ignores the text, so nothing passed in is stored.
        /// </summary>
        protected override void SetText(string text)
        {
        }

        /// <summary>
        /// Text comes from ToString because no text is stored.
        /// </summary>
        public override string Text => ToString();

        public override bool IsWellFormed => true;

        public override IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
        {
            // Returns this same instance, as every Generate method here does, so callers always
            // get a non-null message back.
            return this;
        }

        public override IMessage GenerateRejectMessage(string rejectMessage)
        {
            return this;
        }

        public override IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
        {
            return this;
        }

        public override IMessage GenerateErrorMessage(string errorMessage)
        {
            return this;
        }

        public override IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
            return this;
        }

        public override string GetValueAtPath(string path)
        {
            // Path access is not supported, and mapping a field from or into this message throws.
            throw new NotImplementedException();
        }

        public override void SetValueAtPath(string toPath, string fromValue)
        {
            throw new NotImplementedException();
        }

        public override void SetStructureAtPath(string toPath, string fromValue)
        {
            throw new NotImplementedException();
        }

        public override MessageTypes MessageType => MessageTypes.Unknown;

        public override IMessageTypeOptions MessageTypeOptions => _messageTypeOptions;
    }
}
