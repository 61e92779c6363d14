namespace IntegrationHost.Types
{
    /// <summary>
    /// A notification from the host. This host has no notification routes, so nothing fills it.
    /// </summary>
    public class Notification
    {
    }
}
