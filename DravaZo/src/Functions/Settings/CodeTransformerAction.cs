/*
 * Compiles user C# script code once per action and runs it with a CodeContext that holds the
 * workflow instance and its current activity instance. After the script runs, an HL7 v2 message on
 * that activity is reloaded from its parts. Compile errors and run errors are rethrown as
 * exceptions whose text carries the original message. GetVariables exposes each name in
 * VariableNames to the designer with an empty default.
 */
using DravaZo.Integrations;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Transformer step that runs C# code against the workflow and activity instances, as the code
    /// sender does; VariableNames lists the variables that the code creates.
    /// </summary>
    [Serializable()]
    public class CodeTransformerAction : TransformerAction
    {
        /// <summary>
        /// This field is not serialized, so a copy that has been deserialized compiles the code
        /// again on its first Process call.
        /// </summary>
        [NonSerialized]
        private ScriptRunner<object> runner;

        public string Code { get; set; }

        public List<string> VariableNames { get; set; } = new List<string>();

        public override string ToString()
        {
            return "Code";
        }

        /// <summary>
        /// The code is compiled once, on the first run of this action.
        /// </summary>
        public override void Process(WorkflowInstance workflowInstance)
        {
            if (runner == null)
            {
                try
                {
                    // CodeContext as the globals type lets the script use workflowInstance and
                    // activityInstance as bare names. The references and imports let it use the
                    // integration types without qualifying them.
                    runner = CSharpScript.Create(Code,
                        ScriptOptions.Default.WithReferences(typeof(IHL7Message).Assembly).WithImports("DravaZo.Integrations", "System", "System.Collections.Generic", "System.Linq", "System.Text"), globalsType: typeof(CodeContext)).CreateDelegate();
                }
                catch (Exception ex)
                {
                    throw new Exception("Couldn't compile custom code in transformer:\r\n" + ex.Message, ex);
                }
            }

            // Status is checked straight after the call, so only a task that is already faulted
            // when the delegate returns is reported here.
            Task<object> result = runner(new CodeContext
            {
                workflowInstance = workflowInstance,
                activityInstance = workflowInstance.CurrentActivityInstance
            });
            if (result.Status == TaskStatus.Faulted)
            {
                // The inner exception, when there is one, carries the script's own error rather
                // than the AggregateException wrapper.
                var exception = result.Exception.InnerException ?? result.Exception;
                throw new Exception("Error executing transformers custom script code:\r\n" + exception.Message, exception);
            }
            if (workflowInstance.CurrentActivityInstance.Message is HL7V2MessageType message)
            {
                // This runs only when the current message is an HL7V2MessageType, and only after
                // the script has finished without a fault.
                message.ReloadFromInternalMessageParts();
            }
        }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
        }

        /// <summary>
        /// Builds a new dictionary on each call. If a name appears twice in VariableNames, it gives
        /// one entry, written last.
        /// </summary>
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            var variables = new Dictionary<string, IVariableCreator>();
            foreach (var name in VariableNames)
            {
                variables[name] = new Dialogs.VariableCreator(name, "");
            }
            return variables;
        }

        [JsonIgnore]
        public override string TransformerName => "Code";
    }
}
