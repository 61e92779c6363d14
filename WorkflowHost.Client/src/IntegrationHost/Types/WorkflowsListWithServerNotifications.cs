namespace IntegrationHost.Types
{
    /// <summary>
    /// The workflows with the host's notifications. This host has no route for it, so nothing
    /// fills it.
    /// </summary>
    public class WorkflowsListWithServerNotifications
    {
    }
}
