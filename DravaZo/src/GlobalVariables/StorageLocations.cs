/*
 * Three storage choices: File, Database and AzureVault.
 */
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings.Transformers;
using DravaZo.Workflow;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using System.CodeDom.Compiler;

namespace DravaZo.GlobalVariables
{
    public enum StorageLocations
    {
        /// <summary>
        /// Implicit values are 0, 1 and 2, so File is the unset default and stored numbers rely on
        /// this order.
        /// </summary>
        File, Database, AzureVault
    }
}
