/*
 * Timer receiver: an interval, an iteration count, end-after-processing and post-process options,
 * its own variables, and a flag about filtering when any activity is filtered.
 */
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Functions.Settings.Transformers;
using DravaZo.GlobalVariables;
using DravaZo.Workflow;
using System;
using System.ComponentModel;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Settings.Receivers
{
    public interface ITimerReceiverSetting : IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithVariables, ISettingWithTransformers, IReceiverExecutesPostProcessSetting
    {
        TimeSpan Interval { get; set; }
        bool EndAfterProcessing { get; set; }
        /// <summary>
        /// DefaultValue from System.ComponentModel only records 1 as metadata for serializers and
        /// designers. It does not initialize the property.
        /// </summary>
        [DefaultValue(1)]
        int Iterations { get; set; }
        bool FilterIfAnyActivityIsFiltered { get; set; }
    }
}
