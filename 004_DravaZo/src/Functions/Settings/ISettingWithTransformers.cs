using DravaZo.Caching;
using DravaZo.GlobalVariables;
using DravaZo.Security;
using DravaZo.Solution;
using System;

namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Transformers are referenced by a single setting Id, not held inline.
    /// </summary>
    public interface ISettingWithTransformers
    {
        Guid Transformers { get; set; }
        bool TransformersNotAvailable { get; set; }
    }
}
