namespace DravaZo.Functions.Settings.Filters
{
    /// <summary>
    /// A filter that runs as an activity of its own.
    /// </summary>
    public interface IFilterHostSetting : IFilterSetting, ISetting, ITransformerSetting, ISettingWithVariables
    {
    }
}
