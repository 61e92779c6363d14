/*
 * Holds the ordered list of transformer steps for one transformer setting and reports which
 * workflow variables those steps define. The instance GetVariables passes the list to the static
 * overload. That overload merges variable creators from plain creator steps, custom steps, code
 * steps and any For Each loop into one dictionary keyed by variable name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class TransformerSetting : Setting, ITransformerSetting, ISettingWithVariables
    {
        public TransformerSetting()
        {
            // The list starts empty, so a new setting reports an empty variable dictionary.
            Transformers = new List<ITransformerAction>();
        }

        public override string ConnectionTypeName
        {
            get { return "Transformer"; }
        }

        public override string Details
        {
            get { return "Transformer Details"; }
        }

        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditTransformerSetting"; }
        }

        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.Transformers.Default"; }
        }

        public List<ITransformerAction> Transformers { get; set; }

        public Dictionary<string, IVariableCreator> GetVariables()
        {
            return GetVariables(Transformers);
        }

        /// <summary>
        /// Later sources overwrite earlier ones with the same name: custom steps win over plain
        /// creators, and code steps win over both.
        /// </summary>
        public static  Dictionary<string, IVariableCreator> GetVariables(List<ITransformerAction> transformers)
        {
            var vars = new Dictionary<string, IVariableCreator>();
            
            foreach (var creator in transformers.OfType<IVariableCreator>())
            {
                // Creators with a null VariableName are skipped, because a Dictionary key cannot
                // be null.
                if (creator.VariableName != null)
                {
                    vars[creator.VariableName] = creator;
                }
            }
            foreach (var customTransformer in transformers.OfType<CustomTransformerAction>())
            {
                // On its first call a custom step resolves its type by name, so a type that cannot
                // be loaded throws here and stops the whole merge.
                foreach(var v in customTransformer.GetVariables().Values)
                {
                    vars[v.VariableName] = v;
                }
            }
            foreach (var codeTransformer in transformers.OfType<CodeTransformerAction>())
            {
                foreach (var v in codeTransformer.GetVariables().Values)
                {
                    vars[v.VariableName] = v;
                }
            }
            // One ForEachIterator entry is enough for any number of loops, so the loop stops after
            // the first.
            foreach(var forEach in transformers.OfType<ForEachTransformerAction>())
            {
                // The sample value "1" matches the first pass, since the variable counts from 1
                // while a loop runs.
                vars["ForEachIterator"] = new Dialogs.VariableCreator("ForEachIterator", "1");
                break;
            }
            return vars;
        }
    }
}
