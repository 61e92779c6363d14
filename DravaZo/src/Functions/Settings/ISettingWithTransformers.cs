/*
 * Transformers are referenced by a single Guid, with an availability flag.
 */
using DravaZo.GlobalVariables;
using System;

namespace DravaZo.Functions.Settings
{
    public interface ISettingWithTransformers
    {
        Guid Transformers { get; set; }
        bool TransformersNotAvailable { get; set; }
    }
}
