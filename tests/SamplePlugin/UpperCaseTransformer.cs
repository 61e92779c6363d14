using System.Collections.Generic;
using DravaZo.Integrations;

namespace SamplePlugin
{
    /// <summary>
    /// Upper-cases the value at a path of the message and appends a suffix to it.
    /// </summary>
    [Parameter("Path", IsRequired = true)]
    [Parameter("Suffix")]
    public class UpperCaseTransformer : CustomTransformer
    {
        public override void Transform(IWorkflowInstance workflowInstance, IMessage message, Dictionary<string, string> parameters)
        {
            message.SetValueAtPath(parameters["Path"], message.GetValueAtPath(parameters["Path"]).ToUpperInvariant() + parameters["Suffix"]);
        }
    }
}
