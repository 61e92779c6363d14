namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Where an editor sending behaviour takes its messages from.
    /// </summary>
    public interface ISourceProviderSetting : ISetting
    {
    }
}
