namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// A user-defined message type.
    /// </summary>
    public interface IMessageTypeSetting : ISetting
    {
    }
}
