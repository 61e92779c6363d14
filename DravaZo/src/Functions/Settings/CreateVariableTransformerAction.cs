/*
 * Formats the incoming value and stores it as a named workflow variable. It also acts as a
 * variable creator, so the variable and its sample value can be gathered with other variables.
 * Search highlighting matches the ${name} form of the variable, but only when the searched
 * direction is variable.
 */
using DravaZo.Functions.Settings;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public class CreateVariableTransformerAction : TransformerActionWithFormatting, IVariableCreator
    {
        private string variableName;
        private string sampleVariableValue;
        private bool sampleValueIsDefaultValue;

        public string VariableName { get => variableName; set { variableName = value; NotifyPropertyChanged("VariableName"); } }
        public string SampleVariableValue { get => sampleVariableValue; set { sampleVariableValue = value; NotifyPropertyChanged("SampleVariableValue"); } }
        public bool SampleValueIsDefaultValue { get => sampleValueIsDefaultValue; set { sampleValueIsDefaultValue = value; NotifyPropertyChanged("SampleValueIsDefaultValue"); } }

        public override void Highlight(string text, MessageSourceDirection direction, Guid setting)
        {
            if (string.IsNullOrEmpty(text))
            {
                IsHighlighted = false;
                return;
            }

            base.Highlight(text, direction, setting);
            if (IsHighlighted)
                return;

            // This matches if the text occurs anywhere in ${VariableName}, ignoring case. For
            // VariableName "PatientId", both "${pat" (index 0) and "tid" (index 8) hit.
            if (VariableName != null && direction == MessageSourceDirection.variable)
            {
                if (("${" + VariableName + "}").IndexOf(text, StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    IsHighlighted = true;
                    return;
                }
            }
        }

        public override string ToString()
        {
            return VariableName + " <- " + FromPath + " (" + Enum.GetName(typeof(MessageTypes), FromType) + ") " + FromSetting.ToString();
        }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            // Formatting runs before the store, so the variable holds the formatted value rather
            // than the raw one.
            fromValue = Variable.ProcessFormat(fromValue, this);
            workflowInstance.SetVariable(VariableName, fromValue);
        }

        [JsonIgnore]
        public override string TransformerName => "Set variable value";

        IVariableCreator IVariableCreator.Clone()
        {
            // MemberwiseClone makes a shallow copy, so any reference-type members are shared with
            // the original.
            return (IVariableCreator)MemberwiseClone();
        }
    }
}
