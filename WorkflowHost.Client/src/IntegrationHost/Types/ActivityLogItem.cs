namespace IntegrationHost.Types
{
    /// <summary>
    /// The log of one activity within a message run, with the activity's name.
    /// </summary>
    public class ActivityLogItem : LogItem
    {
    }
}
