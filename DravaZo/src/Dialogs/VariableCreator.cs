/*
 * A serializable record of a variable's name, sample value, default flag and type, handed around
 * as IVariableCreator.
 */
using DravaZo.Functions.Settings;
using Newtonsoft.Json;
using System;

namespace DravaZo.Dialogs
{
    [Serializable]
    public class VariableCreator : IVariableCreator
    {
        public VariableCreator()
        { }


        /// <summary>
        /// Chains to the three-argument constructor first, so only the type is set here.
        /// </summary>
        public VariableCreator(string variableName, string sampleVariableValue, bool sampleValueIsDefaultValue, VariableTypes variableType)
            : this(variableName, sampleVariableValue, sampleValueIsDefaultValue)
        {
            VariableType = variableType;
        }

        public VariableCreator(string variableName, string sampleVariableValue, bool sampleValueIsDefaultValue)
        {
            VariableName = variableName;
            SampleVariableValue = sampleVariableValue;
            SampleValueIsDefaultValue = sampleValueIsDefaultValue;
        }

        /// <summary>
        /// This constructor leaves SampleValueIsDefaultValue false and VariableType at Workflow,
        /// the enum's zero value.
        /// </summary>
        public VariableCreator(string variableName, string sampleVariableValue)
        {
            VariableName = variableName;
            SampleVariableValue = sampleVariableValue;
        }

        public bool SampleValueIsDefaultValue { get; set; }
        public string SampleVariableValue { get; set; }

        public string VariableName { get; set; }

        public VariableTypes VariableType { get; set; }

        /// <summary>
        /// MemberwiseClone gives a shallow copy, but every member is a string, bool or enum, so the
        /// copy and the original share nothing that can change.
        /// </summary>
        public IVariableCreator Clone()
        {
            return (IVariableCreator)this.MemberwiseClone();
        }
    }
}
