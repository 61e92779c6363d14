namespace DravaZo.Functions.Settings.Receivers
{
    /// <summary>
    /// Receiver that starts a workflow for each message in the files of a directory.
    /// </summary>
    public interface IDirectoryScanReceiverSetting : IDirectoryScanSetting, IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithVariables, ISettingWithTransformers
    {
    }
}
