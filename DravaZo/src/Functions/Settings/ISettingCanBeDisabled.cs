/*
 * Holds a Disabled flag, plus a flag saying disabling is not offered.
 */
using DravaZo.GlobalVariables;

namespace DravaZo.Functions.Settings
{
    public interface ISettingCanBeDisabled
    {
        bool Disabled { get; set; }
        bool DisableNotAvailable { get; set; }
    }
}
