/*
 * Describes one named parameter of a custom activity, copied from its ParameterAttribute and
 * holding a value, and moves values into and out of workflow variables.
 */
using System;
using DravaZo.Integrations;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class CustomActivityParameter
    {
        public CustomActivityParameter()
        {

        }

        public CustomActivityParameter(ParameterAttribute parameter)
        {
            ParameterName = parameter.Name;
            ParameterDescription = parameter.Description;
            IsRequired = parameter.IsRequired;

        }
        public string ParameterName { get; set; }
        public string ParameterDescription { get; set; }
        public bool IsRequired { get; set; }

        public string Value { get; set; }

        public void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            // The value is stored under a workflow variable named after this parameter.
            workflowInstance.SetVariable(ParameterName, fromValue);
        }

        public static string GetTheValue(WorkflowInstance workflowInstance, string value)
        {
            var returnValue = value;

            // Each ${name} placeholder is replaced by that variable's value; for example,
            // "ID-${n}" with n set to 7 gives "ID-7". Replace swaps every occurrence, so a name
            // listed twice only repeats a replace that finds nothing.
            var variables = FunctionHelpers.GetListOfVariablesInText(value);
            foreach (string variable in variables)
            {
                returnValue = returnValue.Replace("${" + variable + "}", workflowInstance.GetVariable(variable));
            }
            return returnValue;
        }
    }
}
