/*
 * Code sender: a response-capable sender carrying a code string, a list of variable names, its own
 * variables, and a flag to use the response.
 */
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Senders
{
    public interface ICodeSenderSetting : ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting, ISettingWithVariables
    {
        bool UseResponse { get; set; }
        string Code { get; set; }

        List<string> VariableNames { get; set; }
    }
}
