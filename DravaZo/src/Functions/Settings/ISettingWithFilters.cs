/*
 * Filters are referenced by a single Guid, with an availability flag.
 */
using DravaZo.GlobalVariables;
using System;

namespace DravaZo.Functions.Settings
{
    public interface ISettingWithFilters
    {
        Guid Filters { get; set; }
        bool FiltersNotAvailable { get; set; }
    }
}
