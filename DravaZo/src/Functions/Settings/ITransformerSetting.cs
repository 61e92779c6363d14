/*
 * Transformer setting holding an ordered list of transformer actions.
 */
using DravaZo.GlobalVariables;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    public interface ITransformerSetting : ISetting, ISettingWithVariables
    {
        List<ITransformerAction> Transformers { get; set; }
    }
}
