using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Settings for a step that runs C# code against the workflow and activity instances. The code
    /// may set the response message when UseResponse is set; VariableNames lists the variables it
    /// creates.
    /// </summary>
    [Serializable]
    public class CodeSenderSetting : SenderWithResponseSetting, ISenderWithResponseSetting, ISenderSetting, IFunctionWithMessageSetting, ICodeSenderSetting
    {
        public CodeSenderSetting() : base()
        {
            Code = "";
            VariableNames = new List<string>();
        }

        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditCodeSenderSetting";
            }
        }
        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Senders.CodeSender";
            }
        }
        public override string Details
        {
            get { return "Run Code"; }
        }
        public override string ConnectionTypeName
        {
            get { return "Code"; }
        }

        public bool UseResponse { get; set; }
        public string Code { get; set; }
        public List<string> VariableNames { get; set; }

        /// <summary>
        /// The code's variables have no sample value, as the code is not run while editing.
        /// </summary>
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            var variables = new Dictionary<string, IVariableCreator>();
            foreach (var name in VariableNames)
            {
                variables[name] = new Dialogs.VariableCreator(name, "");
            }
            return variables;
        }

        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);

            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
