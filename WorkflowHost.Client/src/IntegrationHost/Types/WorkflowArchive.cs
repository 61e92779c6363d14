namespace IntegrationHost.Types
{
    /// <summary>
    /// An archived version of a workflow. This host has no archive routes, so nothing fills it.
    /// </summary>
    public class WorkflowArchive
    {
    }
}
