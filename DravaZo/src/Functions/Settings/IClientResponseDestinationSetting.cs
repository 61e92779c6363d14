namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Where a client response is sent.
    /// </summary>
    public interface IClientResponseDestinationSetting : ISetting
    {
    }
}
