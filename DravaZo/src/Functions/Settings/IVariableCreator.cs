/*
 * Defines one named variable with a sample value, a flag marking that sample as its default, and a
 * Clone method. Clone returns the interface type.
 */
using DravaZo.GlobalVariables;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CSharp;
using System.CodeDom.Compiler;

namespace DravaZo.Functions.Settings
{
    public interface IVariableCreator
    {
        string VariableName { get; set; }
        string SampleVariableValue { get; set; }
        bool SampleValueIsDefaultValue { get; set; }
        IVariableCreator Clone();
    }
}
