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
            
            foreach (var varCreate in transformers.OfType<IVariableCreator>())
            {
                if (varCreate.VariableName != null)
                {
                    vars[varCreate.VariableName] = varCreate;
                }
            }
            foreach (var var in transformers.OfType<CustomTransformerAction>())
            {
                foreach(var v in var.GetVariables().Values)
                {
                    vars[v.VariableName] = v;
                }
            }
            foreach (var var in transformers.OfType<CodeTransformerAction>())
            {
                foreach (var v in var.GetVariables().Values)
                {
                    vars[v.VariableName] = v;
                }
            }
            // One ForEachIterator entry is enough for any number of loops, so the loop stops after
            // the first.
            foreach(var var in transformers.OfType<ForEachTransformerAction>())
            {
                vars["ForEachIterator"] = new Dialogs.VariableCreator("ForEachIterator", "1");
                break;
            }
            return vars;
        }
    }
}
