/*
 * Holds a message as plain text with no structure: path reads return the whole text, and path
 * writes replace all of it, so path arguments are ignored. AppendLine builds the text one line at
 * a time, and the accept, error and reject generators return null.
 */
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;
using System;
namespace DravaZo.Functions
{
    public class TextMessage : FunctionMessage, IDisposable
    {
        public override MessageTypes MessageType => MessageTypes.TextWithVariables;

        public override IMessageTypeOptions MessageTypeOptions => _messageTypeOptions;

        public TextMessage(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        {
            SetText(text);
        }

        /// <summary>
        /// Stores the text exactly as given, including null; nothing is parsed.
        /// </summary>
        protected override void SetText(string text)
        {
            _text = text;
        }

        public override bool IsWellFormed
        {
            // Nothing is parsed, so every text counts as well formed.
            get { return true; }
        }

        public override string Text
        {
            get { return _text; }
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public override IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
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

        /// <summary>
        /// The path is ignored and the whole text is returned.
        /// </summary>
        public override string GetValueAtPath(string path)
        {
            return _text;
        }
        /// <summary>
        /// Adds newline as well.
        /// </summary>
        internal void AppendLine(string fromValue)
        {
            if (string.IsNullOrEmpty(fromValue))
                return;
            if(fromValue == Environment.NewLine)// we don't want to start with a newline as the first action in building the text message.
            {
                _text = _text + fromValue;
                return;
            }
            if (!string.IsNullOrEmpty(Text))
                _text = _text + Environment.NewLine + fromValue;
            else
                _text = fromValue;
        }

        /// <summary>
        /// The path is ignored; fromValue replaces the whole text.
        /// </summary>
        public override void SetValueAtPath(string toPath, string fromValue)
        {
            try
            {
                _text = fromValue;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Text has no structure, so this behaves exactly like SetValueAtPath.
        /// </summary>
        public override void SetStructureAtPath(string toPath, string fromValue)
        {
            SetValueAtPath(toPath, fromValue);
        }
    }
}
