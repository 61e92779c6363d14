namespace IntegrationHost.Types
{
    /// <summary>
    /// Which activities (or variables) are logged: all, only the selected ones, or all but the
    /// selected ones.
    /// </summary>
    public enum LogExemptionStyles
    {
        None,
        IncludeSelectedActivities,
        ExcludeSelectedActivities
    }
}
