/*
 * Settings that expose their variable creators in a string-keyed dictionary.
 */
using DravaZo.GlobalVariables;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    public interface ISettingWithVariables
    {
        Dictionary<string,IVariableCreator> GetVariables();
    }
}
