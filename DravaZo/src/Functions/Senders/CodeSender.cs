/*
 * Runs user-written C# script code as a workflow send step. FunctionPrepare compiles the code once
 * into a runner delegate. Each send then builds a MyContext holding the workflow instance and
 * current activity instance, and runs the script against it. When a response is wanted, an empty
 * or templated response message is put on the current activity instance before the script runs, so
 * the script can fill it in; afterwards an HL7 v2 response is reloaded from its parts.
 * FunctionPrepare must have run before any send, because the send calls the runner it stores.
 */
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using System;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.Scripting.Hosting;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using DravaZo.Integrations;
namespace DravaZo.Functions.Senders
{
    public class CodeSender : Sender
    {
        public CodeSender()
        {
        }
        /// <summary>
        /// The setting held by the base class is cast here, so a setting of any other type throws
        /// InvalidCastException on first use.
        /// </summary>
        public virtual ICodeSenderSetting Setting
        {
            get
            {
                return (ICodeSenderSetting)baseSetting;
            }
        }
        /// <summary>
        /// The compiled script delegate is set by FunctionPrepare and reused for every send; it
        /// stays null until then.
        /// </summary>
        ScriptRunner<string> runner;
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            try
            {
                // The script gets a reference to the assembly holding IHL7Message and imports
                // common namespaces, so script code needs no using lines. With MyContext as the
                // globals type, its workflowInstance and activityInstance properties are plain
                // identifiers inside the script.
                Script<string> script = CSharpScript.Create<string>(Setting.Code,
                     ScriptOptions.Default.WithReferences(typeof(IHL7Message).Assembly).WithImports("DravaZo.Integrations", "System", "System.Collections.Generic", "System.Linq", "System.Text"), globalsType: typeof(MyContext));
                // CreateDelegate compiles the script at this point, so compile errors appear
                // during prepare rather than on the first send.
                runner = script.CreateDelegate();
            }
            catch (Exception ex)
            {
                // The compiler's message is put in the text and the original exception is kept as
                // the inner exception.
                throw new Exception("Couldn't compile custom code in activity:\r\n" + ex.Message, ex);
            }
        }
        protected override void FunctionClosed()
        {
            base.FunctionClosed();
        }
        protected override void FunctionSend(WorkflowInstance workflowInstance)
        {
            SendAndReturnResponse(workflowInstance);
        }
        protected void SendAndReturnResponse(WorkflowInstance workflowInstance)
        {
            if (Setting == null)
            {
                throw new NullReferenceException("Send connection setting must be provided,");
            }
            // The outgoing text is logged as Processing before anything runs; it is null when the
            // instance has no message.
            MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Sent));
            try
            {
                if (Setting.UseResponse)
                {
                    // With the same type as the sent message, a blank template gives an empty
                    // message of the send type, and otherwise the type is worked out from the
                    // template text. Any other response type builds the message from the template
                    // with that type.
                    if (Setting.ResponseMessageType == SettingsEnums.WorkingMessageTypes.SameAsSendingMessageType)
                    {
                        if (string.IsNullOrWhiteSpace(Setting.ResponseMessageTemplate))
                        {
                            ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage("", Setting.MessageType, Setting.MessageTypeOptions);
                        }
                        else
                        {
                            ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessageDeterminedFromText(Setting.ResponseMessageTemplate, Setting.MessageTypeOptions);
                        }
                    }
                    else
                    {
                        ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(Setting.ResponseMessageTemplate, Setting.ResponseMessageType, Setting.MessageTypeOptions);
                    }
                }
                MyContext context = new MyContext 
                {
                    workflowInstance = workflowInstance,
                    activityInstance = workflowInstance.CurrentActivityInstance
                };
                // The script's string result is not used; only its changes to the context objects
                // matter.
                Task<string> result = runner(context);
                // A script that awaits is still running here; its end is waited for, and a fault
                // or cancellation is reported below.
                Task.WaitAny(result);
                // A faulted task wraps the script's exception in an AggregateException. When there
                // is an inner exception it is rethrown, wrapped, so the message shows the script's
                // own error.
                if (result.Status == TaskStatus.Faulted)
                {
                    if (result.Exception.InnerException != null)
                    {
                        throw new Exception("Error executing activities custom script code:\r\n" + result.Exception.InnerException.Message, result.Exception.InnerException);
                    }
                    throw new Exception("Executing activities custom script code errored:\r\n" + result.Exception.Message, result.Exception);
                }
                if (result.Status == TaskStatus.Canceled)
                {
                    throw new Exception("Executing activities custom script code was canceled.");
                }
                // An HL7 v2 response that the script edited through its parts is reloaded, so its
                // text reflects those edits before it is logged.
                if (((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage is HL7V2MessageType responseMessage)
                {
                    responseMessage.ReloadFromInternalMessageParts();
                }
                if (Setting.UseResponse)
                {
                    // When a response is wanted, the response text is logged, or a fixed success
                    // text when the script left the response null.
                    MessageLogger.Instance.AddMessage(new MessageEvent(((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage == null ? "Code Executed Successfully" : ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage.Text, workflowInstance, Setting.Id, LogItemStatus.Completed, LogItemDataType.Response));
                }
                else
                {
                    MessageLogger.Instance.AddMessage(new MessageEvent("Code Executed Successfully", workflowInstance, Setting.Id, LogItemStatus.Completed, LogItemDataType.Response));
                }
            }
            catch (Exception)
            {
                // On any failure the rethrow keeps the stack, and the final Sent-completed event
                // below is skipped.
                throw;
            }
            // This event marks the send itself as completed and is logged after the response
            // event.
            MessageLogger.Instance.AddMessage(new MessageEvent("", workflowInstance, Setting.Id, LogItemStatus.Completed, LogItemDataType.Sent));
        }
    }
    /// <summary>
    /// MyContext is the globals object handed to the script. Script code refers to its property
    /// names directly, so renaming them breaks existing scripts.
    /// </summary>
    public class MyContext
    {
        public IWorkflowInstance workflowInstance { get; set; }
        public IActivityInstance activityInstance { get; set; }
    }
}
