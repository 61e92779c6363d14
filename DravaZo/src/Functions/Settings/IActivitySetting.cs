namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// An activity of a workflow, with its own filter and transformer settings.
    /// </summary>
    public interface IActivitySetting : ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled
    {
    }
}
