/*
 * Settings that own an ordered list of activity ids.
 */
using DravaZo.GlobalVariables;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    public interface ISettingWithActivities
    {
        List<Guid> Activities { get; set; }
    }
}
