namespace DravaZo.Functions.Settings.SourceProviders
{
    /// <summary>
    /// Reads the messages to send from the files of a directory.
    /// </summary>
    public interface IDirectoryScanSourceProviderSetting : IDirectoryScanSetting, ISourceProviderSetting, ISetting, IFunctionWithMessageSetting
    {
    }
}
