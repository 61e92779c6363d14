/*
 * Stores the incoming value, unchanged, as a workflow variable named by ParameterName. The name,
 * description and required flag can be copied from a ParameterAttribute when the action is
 * created.
 */
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public class CreateParameterTransformerAction : TransformerAction
    {
        public CreateParameterTransformerAction()
        {
        }

        public CreateParameterTransformerAction(ParameterAttribute parameter)
        {
            this.ParameterName = parameter.Name;
            this.ParameterDescription = parameter.Description;
            this.IsRequired = parameter.IsRequired;
        }

        public string ParameterName { get; set; }
        public string ParameterDescription { get; set; }
        public bool IsRequired { get; set; }
        [JsonIgnore]
        public override string TransformerName => ToString();

        public override string ToString()
        {
            return ParameterName + " <- " + FromPath + " (" + Enum.GetName(typeof(MessageTypes), FromType) + ") " + FromSetting.ToString();
        }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            // No formatting is applied here, unlike the variable action; the raw value is stored.
            workflowInstance.SetVariable(ParameterName, fromValue);
        }
    }
}
