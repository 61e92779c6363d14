namespace IntegrationHost.Types
{
    /// <summary>
    /// Which part of a logged message the viewer shows.
    /// </summary>
    public enum LogItemDataType
    {
        Source,
        Response,
        Error,
        Variables
    }
}
