using System.Collections.Generic;
using DravaZo.Integrations;

namespace SamplePlugin
{
    /// <summary>
    /// Copies the value at a path of its message into a variable and into MSA-3 of its reply.
    /// </summary>
    [Parameter("Path", Description = "The path to copy, e.g. PID-5.1", IsRequired = true)]
    [Variable("Copied", SampleValue = "SMITH")]
    [OutMessage]
    public class CopyFieldActivity : CustomActivity
    {
        public override void Process(IWorkflowInstance workflowInstance, IActivityInstance activityInstance, Dictionary<string, string> parameters)
        {
            var value = activityInstance.Message.GetValueAtPath(parameters["Path"]);
            workflowInstance.SetVariable("Copied", value);
            activityInstance.ResponseMessage.SetValueAtPath("MSA-3", value);
        }
    }
}
