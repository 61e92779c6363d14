/*
 * Abstract base for workflow messages. It keeps the raw text and type options given at
 * construction, and leaves parsing, path access and building reject, error and accept replies to
 * subclasses. ProcessVariables reads Text, has the workflow instance substitute its variables, and
 * hands the result to the subclass's SetText, which reparses it.
 */
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;
using System.Diagnostics;

namespace DravaZo.Functions
{
    public abstract class FunctionMessage : IMessage
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] // Suppress visualization of this field in the debugger
        protected string _text;
        protected IMessageTypeOptions _messageTypeOptions;

        public FunctionMessage(string text, IMessageTypeOptions messageTypeOptions)
        {
            _text = text;
            _messageTypeOptions = messageTypeOptions;
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)] // Suppress visualization of this field in the debugger
        public WorkflowInstance WorkflowInstance { get; set; }

        public abstract MessageTypes MessageType
        {
            get;
        }

        public abstract IMessageTypeOptions MessageTypeOptions
        {
            get;
        }

        public abstract string GetValueAtPath(string path);

        public abstract void SetValueAtPath(string toPath, string fromValue);

        public abstract void SetStructureAtPath(string toPath, string fromValue);

        public abstract bool IsWellFormed { get; }

        public abstract IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting);
        public abstract IMessage GenerateRejectMessage(string rejectMessage);

        public abstract IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting);
        public abstract IMessage GenerateErrorMessage(string errorMessage);

        public abstract IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] // Suppress visualization of this field in the debugger
        public virtual string Text
        {
            get
            {
                // Both subclasses in this document override Text to report their parsed form, so
                // after edits the stored _text can differ from what Text returns.
                return _text;
            }
        }

        public virtual void Dispose()
        {
            // Default does nothing
        }

        /// <summary>
        /// The argument must be a WorkflowInstance at run time; any other IWorkflowInstance
        /// implementation makes the cast throw InvalidCastException.
        /// </summary>
        public void ProcessVariables(IWorkflowInstance workflowInstance)
        {
            SetText(((WorkflowInstance)workflowInstance).ProcessVariables(this.Text));
        }

        /// <summary>
        /// Implementations replace their parsed content with the given text; ProcessVariables
        /// depends on this to apply the substituted values.
        /// </summary>
        protected abstract void SetText(string text);
    }
}
